using System.Runtime.InteropServices;

namespace LansaLin.ClientSetup {
    internal static partial class DesktopShortcut {
        /// <summary>
        /// The Windows shell's link object; it is used through IShellLinkW and IPersistFile.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }
    }
}
