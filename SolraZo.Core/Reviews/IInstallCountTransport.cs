/*
 * Posts a JSON body to an address and returns an integer result.
 */
namespace SolraZo.Core.Reviews;

public interface IInstallCountTransport
{
    Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel);
}
