/*
 * Checks how DragonCave reads eggsinfo.ini from the program folder into DragonEgg objects and
 * writes it back. The constructor runs before each test and removes login.ini, eggsinfo.ini and
 * the eggs folder, so every test starts without them. SiteTests reuses that cleanup, and the
 * assembly attribute keeps the two classes from running at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaveExplorer.domain;
using CaveExplorer.persistence.dragoncave;
using CaveExplorer.persistence.ini;
using Xunit;

//The tests share the files in the program folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaveExplorer.tests {
    public class EggCatalogueTests {
        private static String folder = DomainController.getProgramPath();
        private DragonCave cave;

        public EggCatalogueTests() {
            cleanProgramFolder();
            cave = new DragonCave("http://127.0.0.1:1/");
        }

        internal static void cleanProgramFolder() {
            // File.Delete does nothing for a missing file, whereas Directory.Delete throws, hence
            // the check.
            File.Delete(folder + "login.ini");
            File.Delete(folder + "eggsinfo.ini");
            if (Directory.Exists(folder + DragonCave.EGGSFOLDER)) {
                Directory.Delete(folder + DragonCave.EGGSFOLDER, true);
            }
        }

        [Fact]
        public void catalogueIsReadAndSaved() {
            // A missing catalogue reads as empty yet leaves an eggsinfo.ini behind.
            Assert.Empty(cave.getEggsFromIni());
            Assert.True(File.Exists(folder + "eggsinfo.ini"));

            // The section name is the image MD5; the other keys fill the fields checked next.
            File.WriteAllText(folder + "eggsinfo.ini", "[0123abcd]\nName=Red\nDescription=Warm\nFromFile=red.gif\nInAbandoned=False\nHabitat=volcano\n");
            DragonEgg egg = cave.getEggsFromIni()[0];
            Assert.Equal(new[] { "Red", "0123abcd", "Warm", "red.gif" }, new[] { egg.dragonName, egg.imageMd5, egg.eggDescription, egg.eggFilename });
            Assert.False(egg.inAbandoned);
            Assert.Equal(new[] { "volcano" }, egg.habitats);

            egg.inAbandoned = true;
            egg.habitats = new[] { "coast", "desert" };
            cave.writeEggToIni(egg);
            cave.writeEggsToIni();
            // A fresh DragonCave reads the file, so the edits must be on disk after the two write
            // calls; FromFile survives though it was not changed.
            DragonEgg saved = new DragonCave("http://127.0.0.1:1/").getEggsFromIni()[0];
            Assert.True(saved.inAbandoned);
            Assert.Equal(new[] { "coast", "desert" }, saved.habitats);
            Assert.Equal("red.gif", saved.eggFilename);
        }

        [Fact]
        public void catalogueRules() {
            Directory.CreateDirectory(folder + DragonCave.EGGSFOLDER);
            File.WriteAllBytes(folder + DragonCave.EGGSFOLDER + Path.DirectorySeparatorChar + "old.gif", new byte[] { 1, 2, 3 });
            // Sections in order: one with no keys, a hatchling marked in the cave, a habitat list
            // with mixed case, spaces and an empty item, and one named after the file written
            // above.
            File.WriteAllText(folder + "eggsinfo.ini", "[plain]\n[young]\nIsHatchling=True\nInCave=True\nDescription=Small\nHabitat=forest\n"
                + "[spaced]\nHabitat= Forest, ,Alpine\n[old.gif]\nName=Old\n");
            List<DragonEgg> eggs = cave.getEggsFromIni();
            // Opened after getEggsFromIni, so the checks below see what that call wrote back.
            IniFile saved = new IniFile(folder + "eggsinfo.ini");

            //Missing keys
            Assert.True(eggs[0].inAbandoned);
            Assert.True(eggs[0].inCave);
            Assert.False(eggs[0].isHatchling);
            Assert.Equal(CaveScanner.HABITAT_NAMES, eggs[0].habitats);
            //A hatchling is never in the cave, and keeps no description or habitat
            Assert.False(eggs[1].inCave);
            // With true as the default, this passes only if InCave was written back as False.
            Assert.False(saved.getBoolValue("young", "InCave", true));
            Assert.Null(saved.getStringValue("young", "Description", null));
            Assert.Null(saved.getStringValue("young", "Habitat", null));
            //Habitats are lower-cased and trimmed
            Assert.Equal(new[] { "forest", "alpine" }, eggs[2].habitats);
            //A section named after a file in the eggs folder is re-keyed under its MD5
            Assert.Equal("5289df737df57326fcdd22597afb1fac", eggs[3].imageMd5);
            Assert.Equal("old.gif", eggs[3].eggFilename);
            Assert.DoesNotContain("old.gif", saved.getSectionNames());
            Assert.Equal("old.gif", saved.getStringValue(eggs[3].imageMd5, "FromFile", null));
        }
    }
}
