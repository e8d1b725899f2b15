/*
 * Holds the glyph code points of two embedded icon fonts as string constants, along with one
 * FontFamily for each font. A glyph string shows its intended icon only when drawn with the
 * matching font: the top-level constants go with Regular, and the nested Filled constants go with
 * FilledFont. Filled defines a subset of the top-level names. Some values repeat between the two
 * lists, and a few identical values name different icons, so a constant and its font must be
 * chosen together.
 */
using SolraZo.Resources;
using Avalonia.Media;

namespace SolraZo.Foundation;

/// <summary>
/// Fluent System Icons glyphs from the embedded icon fonts.
/// </summary>
public static class Icons
{
    /// <summary>
    /// An Avalonia resource URI: the avares scheme names the SolraZo assembly, the path is the
    /// fonts folder inside its assets, and the fragment after # picks the font family by name.
    /// </summary>
    public const string RegularFontUri = "avares://SolraZo/Assets/Fonts#FluentSystemIcons-Regular";
    /// <summary>
    /// Same folder as RegularFontUri; only the family name in the fragment differs, so both fonts
    /// must be embedded under Assets/Fonts.
    /// </summary>
    public const string FilledFontUri = "avares://SolraZo/Assets/Fonts#FluentSystemIcons-Filled";

    /// <summary>
    /// Each constant is one glyph string, not readable text; a text element shows the intended icon
    /// only when its font family is Regular, since other fonts map the same value to unrelated
    /// glyphs.
    /// </summary>
    public const string SelectObject = "\uF698";
    public const string Desktop = "\uF35A";
    public const string Window = "\uEE5E";
    public const string ArrowDown = "\uF149";
    public const string TextFont = "\uF7E5";
    public const string Video = "\uF84D";
    public const string Copy = "\uF32C";
    public const string Save = "\uF680";
    public const string SaveAs = "\uEA49";
    public const string Share = "\uF6B0";
    public const string Edit = "\uF3DE";
    public const string Pin = "\uF602";
    public const string Dismiss = "\uF36A";
    public const string Play = "\uF606";
    public const string Pause = "\uF5A2";
    public const string Stop = "\uF72B";
    public const string Record = "\uF662";
    public const string Settings = "\uF6AA";
    public const string Info = "\uF4A4";
    public const string Warning = "\uF86A";
    public const string ErrorCircle = "\uF3F2";
    public const string Checkmark = "\uF295";
    public const string CheckmarkCircle = "\uF299";
    public const string Link = "\uF4E5";
    public const string QrCode = "\uF635";
    public const string Camera = "\uF255";
    public const string Mic = "\uE7FA";
    public const string MicOff = "\uF541";
    public const string Speaker = "\uEB43";
    public const string SpeakerOff = "\uF706";
    public const string Cursor = "\uE444";
    public const string CursorClick = "\uE446";
    public const string Keyboard = "\uF4B9";
    public const string SlideTransition = "\uEB2B";
    public const string Timer = "\uF827";
    public const string Delete = "\uF34D";
    public const string ArrowUndo = "\uF19A";
    public const string ArrowRedo = "\uF16F";
    public const string Crop = "\uF331";
    public const string Rectangle = "\uEA0A";
    public const string Circle = "\uF2BC";
    /// <summary>
    /// Written as two UTF-16 code units forming one surrogate pair, so this string has a Length of
    /// 2 yet renders as one glyph; code that indexes or counts characters must treat it as one
    /// unit.
    /// </summary>
    public const string Line = "\uDB80\uDEB8";
    public const string ArrowUpRight = "\uF1A3";
    public const string Text = "\uED64";
    public const string Blur = "\uF8FB";
    public const string Pixelate = "\uF463";
    public const string NumberCircle = "\uE886";
    public const string Highlight = "\uF47D";
    public const string Pen = "\uE8D8";
    public const string Spotlight = "\uF4D7";
    public const string Color = "\uF2F6";
    public const string Image = "\uF489";
    public const string ImageEdit = "\uF494";
    public const string Folder = "\uF419";
    public const string FolderOpen = "\uF42F";
    public const string Open = "\uF583";
    public const string Search = "\uF690";
    public const string ZoomIn = "\uF8C5";
    public const string ZoomOut = "\uF8C7";
    public const string ChevronDown = "\uF2A4";
    public const string ChevronRight = "\uF2B1";
    public const string ChevronLeft = "\uF2AB";
    public const string Add = "\uF10A";
    public const string Subtract = "\uEBD1";
    public const string More = "\uE825";
    public const string Globe = "\uF45B";
    public const string Shield = "\uF6BF";
    public const string LockClosed = "\uE790";
    public const string Eye = "\uE5F3";
    public const string EyeOff = "\uE5F6";
    public const string Gif = "\uF454";
    public const string Scissors = "\uF33B";
    public const string ArrowReset = "\uF1A0";
    public const string ArrowSync = "\uF191";
    public const string Mail = "\uF507";
    public const string Document = "\uF379";
    public const string Screenshot = "\uF68E";
    public const string Apps = "\uF134";
    public const string Opacity = "\uF2BE";
    public const string Resize = "\uEA13";
    public const string ArrowMaximize = "\uF160";
    public const string Drag = "\uF3C1";
    public const string Hand = "\uE6DC";
    public const string Paintbrush = "\uF593";
    /// <summary>
    /// Another surrogate pair; the two escapes must stay together, because either half alone is not
    /// a valid character.
    /// </summary>
    public const string Shadow = "\uDB82\uDE89";
    public const string Background = "\uE726";
    public const string Ratio = "\uF70B";
    public const string Bell = "\uF115";
    public const string History = "\uF47F";
    public const string Star = "\uF710";
    public const string Heart = "\uF47A";
    public const string Code = "\uF2F0";
    public const string Person = "\uF5BE";
    public const string Power = "\uF60F";
    public const string Lightbulb = "\uF4DB";
    /// <summary>
    /// Archive and every name after it in this list except RecordStop, DismissCircle and
    /// SubtractCircle have no entry in Filled, so those icons are available only from the regular
    /// font.
    /// </summary>
    public const string Archive = "\uF13A";
    public const string Clock = "\uF2DE";
    /// <summary>
    /// HardDrive, and Calendar further down, are surrogate pairs as well, which makes four in this
    /// list together with Line and Shadow.
    /// </summary>
    public const string HardDrive = "\uDB80\uDF06";
    public const string Cloud = "\uF2E5";
    public const string Gauge = "\uF4C8";
    public const string Wrench = "\uF8C1";
    public const string Toolbox = "\uF82F";
    public const string ArrowUpload = "\uF1A5";
    public const string ArrowDownload = "\uF151";
    public const string RecordStop = "\uF75B";
    public const string Key = "\uF4B7";
    public const string DismissCircle = "\uF36E";
    public const string SubtractCircle = "\uF7B1";
    public const string FolderSync = "\uE665";
    public const string ArrowSwap = "\uF18E";
    public const string DocumentText = "\uE558";
    public const string Calendar = "\uDB80\uDE85";
    public const string PlugConnected = "\uE99A";
    public const string ArrowRight = "\uF182";
    public const string ArrowClockwise = "\uF13E";
    public const string QuestionCircle = "\uF63E";
    public const string List = "\uF4EE";
    public const string DocumentAdd = "\uE4DC";
    /// <summary>
    /// FolderAdd has the same value as Filled.Folder; drawn with FilledFont, this string shows the
    /// filled folder instead.
    /// </summary>
    public const string FolderAdd = "\uF41D";
    public const string DocumentError = "\uF38C";
    public const string ClipboardTaskList = "\uE362";
    public const string TextBulletList = "\uECDA";

    /// <summary>
    /// Created once when the class initializes and then reused by every caller that reads it.
    /// </summary>
    public static FontFamily Regular { get; } = new(RegularFontUri);
    /// <summary>
    /// Named FilledFont because the nested class Filled already takes that name in this scope, and
    /// C# allows only one member per name.
    /// </summary>
    public static FontFamily FilledFont { get; } = new(FilledFontUri);

    /// <summary>Filled-variant glyphs.</summary>
    public static class Filled
    {
        /// <summary>
        /// For use with FilledFont. Where a value equals the top-level one, as with Desktop, Window
        /// or Delete, the strings are identical and only the chosen FontFamily decides which
        /// variant is drawn.
        /// </summary>
        public const string SelectObject = "\uF6A1";
        public const string Desktop = "\uF35A";
        public const string Window = "\uEE5E";
        public const string ArrowDown = "\uF149";
        public const string TextFont = "\uF7FD";
        public const string Video = "\uF865";
        public const string Copy = "\uF32C";
        public const string Save = "\uF68A";
        public const string SaveAs = "\uEA51";
        public const string Share = "\uF6B9";
        public const string Edit = "\uF3DD";
        public const string Pin = "\uF60C";
        public const string Dismiss = "\uF36A";
        public const string Play = "\uF610";
        public const string Pause = "\uF5AC";
        public const string Stop = "\uF743";
        public const string Record = "\uF66C";
        public const string Settings = "\uF6B3";
        public const string Info = "\uF4AB";
        public const string Warning = "\uF882";
        public const string ErrorCircle = "\uF3F1";
        public const string Checkmark = "\uF295";
        public const string CheckmarkCircle = "\uF299";
        public const string Link = "\uF4EF";
        public const string QrCode = "\uF63F";
        public const string Camera = "\uF255";
        public const string Mic = "\uE808";
        public const string MicOff = "\uF54B";
        public const string Speaker = "\uEB4C";
        public const string SpeakerOff = "\uF70F";
        public const string Cursor = "\uE450";
        public const string CursorClick = "\uE452";
        public const string Keyboard = "\uF4C3";
        public const string Timer = "\uF840";
        public const string Delete = "\uF34D";
        public const string ArrowUndo = "\uF19A";
        public const string ArrowRedo = "\uF16F";
        public const string Crop = "\uF331";
        public const string Rectangle = "\uEA12";
        public const string Circle = "\uF2BC";
        /// <summary>
        /// Also a surrogate pair, with the same high half as the regular Line but a different low
        /// half, so the two are distinct strings.
        /// </summary>
        public const string Line = "\uDB80\uDECB";
        public const string ArrowUpRight = "\uF1A3";
        public const string Text = "\uED64";
        public const string Blur = "\uE164";
        public const string Pixelate = "\uF467";
        public const string NumberCircle = "\uE894";
        public const string Highlight = "\uF481";
        public const string Pen = "\uE8EA";
        public const string Spotlight = "\uF4E1";
        public const string Color = "\uF2F6";
        public const string Image = "\uF490";
        public const string ImageEdit = "\uF49B";
        /// <summary>
        /// Because equal values can name unrelated icons, comparing a Filled constant with a
        /// regular one says nothing about whether they stand for the same icon.
        /// </summary>
        public const string Folder = "\uF41D";
        public const string FolderOpen = "\uF433";
        public const string Open = "\uF58D";
        public const string Search = "\uF69A";
        public const string ZoomIn = "\uF8DD";
        public const string ZoomOut = "\uF8DF";
        public const string ChevronDown = "\uF2A4";
        public const string ChevronRight = "\uF2B1";
        public const string ChevronLeft = "\uF2AB";
        public const string Add = "\uF10A";
        public const string Subtract = "\uEBCB";
        public const string More = "\uE833";
        public const string Globe = "\uF45F";
        public const string Shield = "\uF6C8";
        public const string LockClosed = "\uE79E";
        public const string Eye = "\uE600";
        public const string EyeOff = "\uE603";
        public const string Gif = "\uF458";
        public const string Scissors = "\uF33B";
        public const string ArrowReset = "\uF1A0";
        public const string ArrowSync = "\uF191";
        public const string Mail = "\uF511";
        public const string Document = "\uF379";
        /// <summary>
        /// Filled.Screenshot has the same value as the top-level SelectObject, another case where
        /// one string stands for unrelated icons in the two fonts.
        /// </summary>
        public const string Screenshot = "\uF698";
        public const string Apps = "\uF134";
        public const string Opacity = "\uF2BE";
        public const string Resize = "\uEA1B";
        public const string ArrowMaximize = "\uF160";
        public const string Drag = "\uF3C1";
        public const string Hand = "\uE6E9";
        public const string Paintbrush = "\uF59D";
        /// <summary>
        /// A surrogate pair like the regular Shadow, sharing its high half and differing in the low
        /// half.
        /// </summary>
        public const string Shadow = "\uDB82\uDF05";
        public const string Background = "\uE733";
        public const string Ratio = "\uF714";
        public const string Bell = "\uF115";
        public const string History = "\uF486";
        public const string Star = "\uF719";
        public const string Heart = "\uF47E";
        public const string Code = "\uF2F0";
        public const string Person = "\uF5C8";
        public const string Power = "\uF619";
        /// <summary>
        /// Shares its value with the top-level Link; drawn with Regular, it would show that font's
        /// link glyph instead of a lightbulb.
        /// </summary>
        public const string Lightbulb = "\uF4E5";
        public const string DismissCircle = "\uF36E";
        /// <summary>
        /// RecordStop, DismissCircle and SubtractCircle are the only names from Archive onward in
        /// the top-level list that Filled also defines.
        /// </summary>
        public const string RecordStop = "\uF773";
        public const string SubtractCircle = "\uF7C9";
    }
}
