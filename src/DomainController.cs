using System;
using System.IO;

namespace CaveExplorer.domain {
    public class DomainController {
        //The folder of the running program, ending with a directory separator
        public static String getProgramPath() {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }
}
