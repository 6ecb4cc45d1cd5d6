/*
 * Pairs a line number with an exception; the constructor sets both, and public setters allow later
 * change.
 */
using System;

namespace DrateVex.Core.SheetLogic.Modules
{
    public class UploadModuleError
    {
        public int Line { get; set; }
        public Exception Error { get; set; }

        public UploadModuleError(int line, Exception exc) {
            Line = line;
            Error = exc;
        }
    }
}
