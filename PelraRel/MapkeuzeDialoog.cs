using System.Runtime.InteropServices;

namespace PelraRel
{
    internal static partial class Mapkeuze
    {
        /// <summary>De COM-klasse van het bestandsopenvenster van de shell (CLSID_FileOpenDialog).</summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialog { }
    }
}
