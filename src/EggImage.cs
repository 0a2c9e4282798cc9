/*
 * Hashes the file's current bytes on every call, reading the whole file into memory; a missing or
 * unreadable file makes getImageMd5 throw instead of returning a value.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CaveExplorer.domain {
    public class EggImage {
        private String fileName;

        public EggImage(String fileName) {
            this.fileName = fileName;
        }

        //MD5 of the image file's bytes, as 32 lower-case hex digits
        public String getImageMd5() {
            using (MD5 md5 = MD5.Create()) {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(fileName))).Replace("-", "").ToLower();
            }
        }
    }
}
