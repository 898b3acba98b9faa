using System;
using System.Collections.Generic;

namespace Elvabex.Core
{
    /// <summary>The AutoCAD commands a saved command may never run: those that save or send the
    /// drawing, load or run code, open or close files, or reach the operating system.</summary>
    public static class CommandGuard
    {
        private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // saving and writing files
            "SAVE","SAVEAS","QSAVE","SAVEALL","WBLOCK","W","EXPORT","EXP","DXFOUT","ETRANSMIT","ARCHIVE","PUBLISH","EXPORTPDF","EXPORTLAYOUT",
            // loading or running code
            "APPLOAD","AP","NETLOAD","ARX","LOAD","VBALOAD","VBARUN","VBAIDE","VBAMAN","VBASTMT","SCRIPT","SCR","RSCRIPT","PYLOAD",
            "SECURELOAD","TRUSTEDPATHS","VLIDE","VLISP","ACTIONPLAY","ACTIONRECORD","CUI","CUILOAD","MENU","MENULOAD",
            // opening and closing files
            "OPEN","FILEOPEN","NEW","QNEW","RECOVER","RECOVERALL","CLOSE","CLOSEALL","QUIT","EXIT","DXFIN","IMPORT",
            // the operating system and the web
            "SHELL","SH","START","STARTAPP","BROWSER",
        };

        /// <summary>Case is ignored, and so are the prefixes _ . - ' + that only change how a
        /// command is called, so "_.qsave" and "-SAVEAS" are both caught.</summary>
        public static bool IsBlocked(string cmd)
        {
            var name = (cmd ?? "").Trim().TrimStart('_', '.', '-', '\'', '+');
            return name.Length > 0 && Blocked.Contains(name);
        }
    }
}
