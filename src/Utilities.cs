using System;
using System.Diagnostics;

namespace ATI.ACE.LOG.Foundation.Private
{
    public static class Utilities
    {
        /// <summary>Opens the document in the browser through the Windows shell</summary>
        /// <param name="document">The path to the document, quoted by the caller</param>
        public static void Browse(string document)
        {
            Process.Start("explorer.exe", document);
        }
    }
}
