/*
 * Names the three parts of a review: rating, name and text.
 */
namespace SolraZo.Core.Reviews;

public enum ReviewField
{
    Rating,
    Name,
    Text
}
