/*
 * Drives a web session for a cave site: logging in through a reCAPTCHA no-script flow, checking
 * and ending the login, and keeping the username and cookies in login.ini. It also loads and saves
 * egg records in eggsinfo.ini, with one section per egg keyed by its image hash. For login, the
 * caller chains getRecaptchaId, getRecaptchaChallenge, getRecaptchaImage and validateRecaptcha,
 * then passes the resulting token to doLogin. All requests except getRecaptchaId share one
 * HttpSession, so its cookie container carries the login between calls. The loggedIn field is
 * shared state written by testLogin, recheckLogin and doLogout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

using System.IO;

using CaveExplorer.domain.util;
using CaveExplorer.persistence.httpcommunication;
using CaveExplorer.persistence.ini;
using CaveExplorer.domain;
using System.Drawing;
using System.Xml;

using System.Security.Cryptography;

namespace CaveExplorer.persistence.dragoncave {
    public class DragonCave {
        //First sets are from official site (but they are all the same :S)
        private const String GOOGLE_RECAPTCHA_URL = "http://www.google.com/recaptcha/api/noscript?is_audio=false&k=";
        private const String GOOGLE_RECAPTCHA_CODE = "RECAPTCHA_SITE_KEY";
        //Second are reCAPTCHA Image URL (Step after getting the reCAPTCHA challenge code)
        private const String GOOGLE_RECAPTCHA_IMG = "http://www.google.com/recaptcha/api/image?c=";

        private const String LOGINPAGE = "/login";
        private const String LOGOUTPAGE = "/logout";
        private const String ACCOUNTPAGE = "/account";
        private const String DRAGONSPAGE = "/dragons";

        public const String EGGSFOLDER = "eggs";

        private const String EGGSINFOFILE = "eggsinfo.ini";
        private const String LOGINDATAFILE = "login.ini";
        /// <summary>
        /// Cookie sections are recognised only by this prefix, so writeCookies, loadCookies and
        /// clearCookies never touch the General section or any other section.
        /// </summary>
        private const String COOKIESECTION = "Cookie_";

        private const String USERAGENT = "Opera/9.80 (Windows NT 6.1; U; es-ES) Presto/2.9.181 Version/12.00";

        /// <summary>
        /// Rebuilt from disk by getEggsFromIni, which drops any unsaved changes held in memory.
        /// </summary>
        private IniFile eggsdata;
        private IniFile loginData;

        private String loginName = String.Empty;
        /// <summary>
        /// Set as a side effect of testLogin, so any page passed to it changes what isLoggedIn
        /// reports.
        /// </summary>
        private bool loggedIn = false;

        private String url;
        private HttpSession httpSession;

        public DragonCave(String url) {
            this.url = url.TrimEnd('/');

            // This single session holds the cookie container that doLogin fills and that
            // writeCookies, loadCookies and recheckLogin read.
            httpSession = new HttpSession(Encoding.UTF8, USERAGENT);

            // The program path and the file name are joined with no separator, so the file name is
            // appended to that path exactly as it is.
            String loginPath = DomainController.getProgramPath() + LOGINDATAFILE;
            loginData = new IniFile(loginPath);

            String eggPath = DomainController.getProgramPath() + EGGSINFOFILE;
            eggsdata = new IniFile(eggPath);
        }

        public HttpSession getSession() {
            return httpSession;
        }

        //Return the actual URL, the URL it was configured with
        public String getUrl() {
            return url;
        }

        //Do the login
        public bool doLogin(String username, String password, String recaptchaCode, bool saveCookies) {
            // With no challenge token, false is returned without sending a request, and loggedIn
            // is left unchanged.
            if (recaptchaCode == null) {
                return false;
            }

            //Assemble request
            httpSession.setRequestUrl(url + LOGINPAGE);
            httpSession.setRefererUrl(url + LOGINPAGE);
            httpSession.addNameValuePair("username", username);
            httpSession.addNameValuePair("password", password);
            httpSession.addNameValuePair("recaptcha_challenge_field", recaptchaCode);
            // The solved token from validateRecaptcha travels in the challenge field, and the
            // response field carries the fixed marker used by the no-script flow.
            httpSession.addNameValuePair("recaptcha_response_field", "manual_challenge");
            httpSession.addNameValuePair("submit", "Login!");

            httpSession.sendPOSTrequestFromForm();

            string pageContent = httpSession.getResponseFromServer();
            // On failure nothing is written to login.ini and loginName keeps its previous value,
            // and the method returns the false that testLogin stored.
            if (testLogin(pageContent)) {
                loginName = username;
                loginData.setStringValue("General", "Username", username);
                loginData.setBoolValue("General", "SaveCookies", saveCookies);

                if (saveCookies) {
                    // writeCookies ends with writeIni, so both branches save the General values
                    // exactly once.
                    writeCookies();
                } else {
                    loginData.writeIni();
                }
            }

            return loggedIn;
        }

        public String getLastLoginName() {
            return loginData.getStringValue("General", "Username", String.Empty);
        }

        public bool getLastLoginCookiesSaveStatus() {
            // With no stored entry, the default is to save cookies.
            return loginData.getBoolValue("General", "SaveCookies", true);
        }

        public void doLogout() {
            // Only the server session and the local flags are reset here, and cookies stored in
            // login.ini are removed only by clearCookies.
            httpSession.setRequestUrl(url + LOGOUTPAGE);
            httpSession.sendGETrequest();

            loginName = String.Empty;
            loggedIn = false;
        }

        public void saveCookies() {
            // One GET request confirms the login first, so cookies are written only while the
            // session is still logged in.
            if (recheckLogin()) {
                writeCookies();
            }
        }

        private void writeCookies() {
            CookieContainer cookieContainer = httpSession.getCookies();

            //Clear all old Cookies entries
            List<string> sectionsInFile = loginData.getSectionNames();
            foreach (String section in sectionsInFile) {
                if (section.StartsWith(COOKIESECTION)) {
                    loginData.removeSection(section);
                }
            }

            String cookieSection;
            // Only the cookies the container would send to the configured URL are saved.
            foreach (Cookie cookie in cookieContainer.GetCookies(new Uri(url))) {
                if (!cookie.Expired) {
                    // Square brackets would clash with INI section syntax, so "a[b]" becomes
                    // section "Cookie_a(b)". The real name is kept under the Name key, and
                    // loadCookies reads it from there.
                    cookieSection = COOKIESECTION + cookie.Name.Replace('[', '(').Replace(']', ')');

                    loginData.setStringValue(cookieSection, "Name", cookie.Name);
                    loginData.setStringValue(cookieSection, "Value", cookie.Value);
                    loginData.setStringValue(cookieSection, "Path", cookie.Path);
                    loginData.setStringValue(cookieSection, "Domain", cookie.Domain);
                    // ToBinary keeps the DateTime kind along with its ticks, and loadCookies turns
                    // this value back with DateTime.FromBinary.
                    loginData.setStringValue(cookieSection, "Expires", cookie.Expires.ToBinary().ToString());
                    loginData.setStringValue(cookieSection, "Port", cookie.Port);
                    loginData.setBoolValue(cookieSection, "Secure", cookie.Secure);
                    loginData.setBoolValue(cookieSection, "HttpOnly", cookie.HttpOnly);
                }
            }
            loginData.writeIni();
        }

        public bool loadCookies() {
            CookieContainer cookieContainer = httpSession.getCookies();
            Uri uri = new Uri(url);
            List<String> sectionsInFile = loginData.getSectionNames();
            foreach (String section in sectionsInFile) {
                if (section.StartsWith(COOKIESECTION)) {
                    String name = loginData.getStringValue(section, "Name", String.Empty);
                    String value = loginData.getStringValue(section, "Value", String.Empty);
                    // A missing key yields "0", which FromBinary turns into DateTime.MinValue. A
                    // value that is not a number makes Int64.Parse throw.
                    String expireString = loginData.getStringValue(section, "Expires", "0");
                    String path = loginData.getStringValue(section, "Path", "/");
                    String domain = loginData.getStringValue(section, "Domain", String.Empty);
                    String port = loginData.getStringValue(section, "Port", String.Empty);
                    bool isSecure = loginData.getBoolValue(section, "Secure", false);
                    bool isHttpOnly = loginData.getBoolValue(section, "HttpOnly", false);

                    Cookie cookie = new Cookie(name, value, path, domain);
                    cookie.Expires = DateTime.FromBinary(Int64.Parse(expireString));
                    cookie.HttpOnly = isHttpOnly;
                    cookie.Port = port;
                    cookie.Secure = isSecure;

                    cookieContainer.Add(uri, cookie);
                }
            }
            // Every stored cookie is added before the server is asked whether the login is still
            // valid.
            httpSession.bugFixCookieDomain(cookieContainer);
            // If the session reports an error, no check is made, and loggedIn and the stored
            // cookies stay as they were.
            if (!httpSession.getErrorStatus()) {
                if (!recheckLogin()) {
                    // A rejected login wipes the cookies in the session and in the file, and
                    // loadCookies then returns the false set by recheckLogin.
                    clearCookies();
                } else {
                    // The display name comes from the General section, because cookies do not
                    // carry it.
                    loginName = getLastLoginName();
                }
            }

            return loggedIn;
        }

        public void clearCookies() {
            httpSession.clearCookies();
            loginName = String.Empty;

            String loginPath = DomainController.getProgramPath() + LOGINDATAFILE;
            // login.ini is reloaded from disk before its cookie sections are removed, so unsaved
            // in-memory changes are dropped and the General section on disk is kept. loggedIn is
            // not changed here.
            loginData = new IniFile(loginPath);
            List<String> sectionsInFile = loginData.getSectionNames();
            foreach (String section in sectionsInFile) {
                if (section.StartsWith(COOKIESECTION)) {
                    loginData.removeSection(section);
                }
            }
            loginData.writeIni();
        }

        //=================================================================
        //Captcha code used, below so you don't have to see my messy code! ^^
        //=================================================================

        public String validateRecaptcha(String recaptchaId, String recaptchaChallenge, String recaptchaResponse) {
            // If any argument is null, null is returned without sending a request.
            if (recaptchaChallenge == null ||
                recaptchaResponse == null ||
                recaptchaId == null) {
                return null;
            }
            httpSession.setRequestUrl(GOOGLE_RECAPTCHA_URL + recaptchaId);
            httpSession.addNameValuePair("recaptcha_challenge_field", recaptchaChallenge);
            httpSession.addNameValuePair("recaptcha_response_field", recaptchaResponse);
            httpSession.addNameValuePair("submit", "I&#39;m a human");
            httpSession.sendPOSTrequestFromForm();

            string pageContent = httpSession.getResponseFromServer();

            // The verification page returns the usable token inside a textarea. Its text is
            // returned, or null if the scanner finds no textarea.
            SingleNodeScanner nodeScanner = new SingleNodeScanner("textarea");
            nodeScanner.doScan(SGMLReaderHelper.htmlToXmlDocument(pageContent).ChildNodes);

            XmlNode textAreaNode = nodeScanner.getNode();
            if (textAreaNode != null) {                 
                return textAreaNode.InnerText;
            }

            return null;
        }

        public String getRecaptchaId() {
            // A separate session keeps this anonymous page fetch from affecting the shared
            // session's cookies.
            HttpSession tempHttpSession = new HttpSession(Encoding.UTF8, USERAGENT);
            tempHttpSession.setRequestUrl(url.TrimEnd('/') + LOGINPAGE);
            tempHttpSession.sendGETrequest();
            
            string pageContent = tempHttpSession.getResponseFromServer();
            
            SingleNodeScanner nodeScanner = new SingleNodeScanner("iframe");
            nodeScanner.doScan(SGMLReaderHelper.htmlToXmlDocument(pageContent).ChildNodes);

            XmlNode iframeNode = nodeScanner.getNode();
            if (iframeNode != null && iframeNode.Attributes["src"] != null) {
                String data_url = iframeNode.Attributes["src"].Value;
                // The value returned is the k query parameter of the iframe's src, which the other
                // captcha methods use as the site key.
                return Utilities.findValueInURL(data_url, "k");
            }

            return null;
        }

        public String getRecaptchaChallenge(String recaptchaId) {
            // The value returned is the c parameter of the no-script page's image src. It is used
            // for both getRecaptchaImage and validateRecaptcha.
            httpSession.setRequestUrl(GOOGLE_RECAPTCHA_URL + recaptchaId);
            httpSession.sendGETrequest();

            string pageContent = httpSession.getResponseFromServer();

            SingleNodeScanner nodeScanner = new SingleNodeScanner("img");
            nodeScanner.doScan(SGMLReaderHelper.htmlToXmlDocument(pageContent).ChildNodes);

            XmlNode imageNode = nodeScanner.getNode();
            if (imageNode != null && imageNode.Attributes["src"] != null) {
                String data_url = imageNode.Attributes["src"].Value;
                return Utilities.findValueInURL(data_url, "c");                
            }
            return null;
        }

        public Image getRecaptchaImage(String recaptchaChallenge) {
            httpSession.setRequestUrl(GOOGLE_RECAPTCHA_IMG + recaptchaChallenge);

            byte[] data = httpSession.sendGETrequestForDownload();
            // If the download fails, null is returned instead of an image.
            if (httpSession.getErrorStatus()) {
                return null;
            }

            MemoryStream ms = new MemoryStream(data);
            // A copy, as an image read from a stream needs that stream open for its whole life.
            Image finalImage;
            // Image.FromStream throws ArgumentException if the bytes are not a valid image.
            using (Image streamImage = Image.FromStream(ms)) {
                finalImage = new Bitmap(streamImage);
            }
            ms.Close();

            return finalImage;
        }

        //=================================================================
        //End of captcha/login code!
        //=================================================================

        public List<DragonEgg> getEggsFromIni() {
            // Delegates with false as the flag.
            return getEggsFromIni(false);
        }

        public List<DragonEgg> getEggsFromIni(bool scanImagesFolder) {
            bool containsErrors = true;

            List<DragonEgg> eggsList = new List<DragonEgg>();

            String eggPath = DomainController.getProgramPath() + EGGSINFOFILE;
            // The file is reread on every call, so eggsdata matches the disk before any rewrite.
            eggsdata = new IniFile(eggPath);

            if (!File.Exists(eggPath)) {
                containsErrors = true;  //Make sure file is written to disk
            }            

            List<String> sectionsInFile = eggsdata.getSectionNames();
            foreach (String sectionName in sectionsInFile) {

                DragonEgg egg = new DragonEgg();
                egg.dragonName = eggsdata.getStringValue(sectionName, "Name", String.Empty);
                // The section name is the egg's key, and every write goes back under egg.imageMd5.
                egg.imageMd5 = sectionName;
                egg.eggDescription = eggsdata.getStringValue(sectionName, "Description", String.Empty);
                egg.eggFilename = eggsdata.getStringValue(sectionName, "FromFile", String.Empty);
                // For missing keys the defaults are abandoned true, in cave true and hatchling
                // false.
                egg.inAbandoned = eggsdata.getBoolValue(egg.imageMd5, "InAbandoned", true);
                egg.inCave = eggsdata.getBoolValue(egg.imageMd5, "InCave", true);
                egg.isHatchling = eggsdata.getBoolValue(egg.imageMd5, "IsHatchling", false);
                // A hatchling is always treated as out of the cave, whatever the file says.
                if (egg.isHatchling) {
                    egg.inCave = false;
                }                
                // Habitats are lowercased and split on commas. "Forest, ,Swamp" becomes "forest",
                // " ", "swamp"; an egg in the cave is then trimmed and filtered to "forest" and
                // "swamp", and other eggs keep the split values untrimmed.
                egg.habitats = eggsdata.getStringValue(sectionName, "Habitat", String.Empty).ToLower().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (egg.inCave) {
                    if (egg.habitats.Length == 0) {
                        //In the cave but no habitat given: fill in all habitats
                        egg.habitats = new String[CaveScanner.HABITAT_NAMES.Length];
                        // A copy is made, so later edits to this egg's habitats cannot change
                        // CaveScanner.HABITAT_NAMES.
                        Array.Copy(CaveScanner.HABITAT_NAMES, egg.habitats, CaveScanner.HABITAT_NAMES.Length);
                    } else {
                        //Removing unwanted whitespaces
                        for (int i = 0; i < egg.habitats.Length; i++) {
                            egg.habitats[i] = egg.habitats[i].Trim();
                        }
                        //Entries of whitespace alone are now empty: drop them too
                        egg.habitats = Array.FindAll(egg.habitats, h => h.Length > 0);
                    }
                }

                // A section name with a dot is taken as an image file name in the eggs folder. If
                // no such file exists, the egg keeps that name as its key.
                if (egg.imageMd5.Contains('.')) {
                    //This is a temporary solution!
                    String newFilename = DomainController.getProgramPath() + DragonCave.EGGSFOLDER + Path.DirectorySeparatorChar + egg.imageMd5;
                    if (File.Exists(newFilename)) {
                        //EggImageMd5 is actually a file name! We tried that in v1.3!
                        egg.eggFilename = egg.imageMd5;
                        EggImage eggImage = new EggImage(newFilename);
                        // The key becomes the hash computed from the image file, and the old name
                        // is kept as eggFilename.
                        egg.imageMd5 = eggImage.getImageMd5();

                        //1st remove section (so we don't get silly entries!), then rewrite
                        eggsdata.removeSection(egg.eggFilename);
                        writeEggToIni(egg);
                        containsErrors = true;   //Make sure we backup eggsdata later                            
                    }
                }
                eggsList.Add(egg);
            }

            if (containsErrors) {
                // Every egg is rewritten and the whole file saved.
                writeEggsToIni(eggsList);
            }

            return eggsList;
        }

        /// <summary>
        /// Each egg is updated in memory and then saved to disk once.
        /// </summary>
        public void writeEggsToIni(List<DragonEgg> eggs) {
            foreach (DragonEgg egg in eggs) {
                writeEggToIni(egg);
            }
            eggsdata.writeIni();
        }

        public void writeEggsToIni() {
            // Saves changes made earlier through writeEggToIni, which on its own writes nothing to
            // disk.
            eggsdata.writeIni();
        }

        public void writeEggToIni(DragonEgg egg) {
            //Clear section, because habitat string could get stacked:
            // Egg is moved to abandoned, then habitat "hell", then back to cave, then habitat "swamp"
            // End result would be "hell,swamp" which is wrong!
            eggsdata.clearSection(egg.imageMd5);
            eggsdata.setStringValue(egg.imageMd5, "Name", egg.dragonName);
            if (!egg.isHatchling) {
                eggsdata.setStringValue(egg.imageMd5, "Description", egg.eggDescription);
            }
            eggsdata.setStringValue(egg.imageMd5, "FromFile", egg.eggFilename);
            eggsdata.setBoolValue(egg.imageMd5, "InAbandoned", egg.inAbandoned);
            eggsdata.setBoolValue(egg.imageMd5, "IsHatchling", egg.isHatchling);
            if (!egg.isHatchling) {
                eggsdata.setBoolValue(egg.imageMd5, "InCave", egg.inCave);
                StringBuilder habitat = new StringBuilder();
                foreach (String s in egg.habitats) {
                    // Each habitat gets a trailing comma and the last one is trimmed off, so
                    // "forest" and "swamp" become "forest,swamp", and an empty array gives "".
                    habitat.Append(s).Append(',');
                }
                eggsdata.setStringValue(egg.imageMd5, "Habitat", habitat.ToString().TrimEnd(new char[] { ',' }));
            } else {
                // For hatchlings no Habitat key is written, and InCave is stored as false.
                eggsdata.setBoolValue(egg.imageMd5, "InCave", false);
            }
        }

        public bool isLoggedIn() {
            return this.loggedIn;
        }

        public String getLoginName() {
            return this.loginName;
        }

        public bool recheckLogin() {
            CookieContainer cc = httpSession.getCookies();
            // An empty cookie jar counts as logged out without sending a request.
            if (cc.Count == 0) {
                loggedIn = false;
            } else {
                // The site's front page is fetched, and testLogin decides from the account link in
                // it.
                httpSession.setRequestUrl(url);
                httpSession.sendGETrequest();

                string pageContent = httpSession.getResponseFromServer();

                loggedIn = testLogin(pageContent);
            }

            return loggedIn;
        }

        /*
        * A simple check if a link to the account page is in the HTML page
        * If it is there, then we are logged in
        */

        public bool testLogin(string pageContent) {
            // The page counts as logged in when the scanner finds an a element whose href matches
            // the account page, and the result is stored in loggedIn as well as returned.
            SingleNodeScanner nodeScanner = new SingleNodeScanner("a");
            nodeScanner.addNameValuePair("href", ACCOUNTPAGE);
            nodeScanner.doScan(SGMLReaderHelper.htmlToXmlDocument(pageContent).ChildNodes);
            XmlNode accountLink = nodeScanner.getNode();
            loggedIn = (accountLink != null);
            return loggedIn;
        }

    }
}
