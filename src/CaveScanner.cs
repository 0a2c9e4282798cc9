using System;

namespace CaveExplorer.domain {
    public class CaveScanner {
        //The game's habitats, in lower case
        public static String[] HABITAT_NAMES = { "alpine", "coast", "desert", "forest", "jungle", "volcano" };
    }
}
