using System;

namespace CaveExplorer.domain {
    //One egg type of the catalogue in eggsinfo.ini
    public class DragonEgg {
        public String dragonName;
        public String imageMd5;
        public String eggDescription;
        public String eggFilename;
        public bool inAbandoned;
        public bool inCave;
        public bool isHatchling;
        public String[] habitats;
    }
}
