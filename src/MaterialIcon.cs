/*
 * Gives readable names to single characters from the Unicode private-use area, so drawing code can
 * show an icon by rendering that character as text in a font that places a glyph at the code
 * point. Each name is a compile-time char constant shared across the assembly.
 */
namespace RallaVan
{
    internal static class MaterialIcon
    {
        /// <summary>
        /// Each value is one UTF-16 code unit between U+E000 and U+F8FF, so it fits a char with no
        /// surrogate pair; a glyph above U+FFFF could not be kept in this form.
        /// </summary>
        public const char Login = '\uEA77';
        public const char Logout = '\uE9BA';
        public const char ExpandMore = '\uE5CF';
        public const char ExpandLess = '\uE5CE';
        public const char PictureAsPdf = '\uE415';
        public const char Power = '\uE8AC';
        public const char Remove = '\uE15B';
        public const char ArrowForward = '\uE5C8';
        public const char Person = '\uE7FD';
        public const char Lock = '\uE897';
        public const char Work = '\uE8F9';
        public const char WorkOff = '\uE942';
        public const char Schedule = '\uE8B5';
        public const char CheckCircle = '\uE86C';
        /// <summary>
        /// U+E000 is the first private-use code point.
        /// </summary>
        public const char Error = '\uE000';
        public const char ChevronLeft = '\uE5CB';
        public const char Settings = '\uE8B8';
        public const char ChevronRight = '\uE5CC';
        public const char Check = '\uE5CA';
        public const char Language = '\uE894';
        public const char Star = '\uE838';
        public const char StarBorder = '\uE83A';
        public const char Contrast = '\uEB37';
        public const char Business = '\uE0AF';
        public const char Place = '\uE55F';
        public const char Nfc = '\uE1BB';
        public const char Info = '\uE88E';
        public const char Forum = '\uE0BF';
        public const char Share = '\uE80D';
        public const char Public = '\uE80B';
        public const char Mail = '\uE158';
        public const char Folder = '\uE2C7';
        public const char DesktopWindows = '\uE30C';
        public const char Description = '\uE873';
        public const char Send = '\uE163';
        public const char Widgets = '\uE1BD';
        public const char Call = '\uE0B0';
        public const char Reply = '\uE15E';
        public const char Help = '\uE8FD';
        public const char Lightbulb = '\uE90F';
        public const char Download = '\uE2C4';
    }
}
