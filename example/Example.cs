/*
 * Drives the DragonCave login and catalogue calls from the console. Saved cookies are tried first.
 * Only when loadCookies fails does it fetch a captcha, save its picture as captcha.png, read the
 * typed word, and hand the code from validateRecaptcha to doLogin with the cookie-saving choice
 * stored from the last login. It then prints every egg type in the catalogue and logs out when the
 * fourth argument is logout.
 */
using System;
using System.Drawing.Imaging;
using CaveExplorer.domain;
using CaveExplorer.persistence.dragoncave;

//What the larger program's window does, from the console: Example URL USERNAME PASSWORD [logout]
public class Example {
    public static int Main(String[] args) {
        DragonCave cave = new DragonCave(args[0]);
        if (cave.loadCookies()) {
            Console.WriteLine("Logged in again as " + cave.getLoginName() + ", from the saved cookies.");
        } else {
            String recaptchaId = cave.getRecaptchaId();
            String challenge = cave.getRecaptchaChallenge(recaptchaId);
            cave.getRecaptchaImage(challenge).Save("captcha.png", ImageFormat.Png);
            Console.Write("The word in captcha.png: ");
            String code = cave.validateRecaptcha(recaptchaId, challenge, Console.ReadLine());
            if (code == null) {
                Console.WriteLine("The captcha was not solved.");
                return 1;
            }
            bool loggedIn = cave.doLogin(args[1], args[2], code, cave.getLastLoginCookiesSaveStatus());
            // A failed login is only reported: the catalogue still prints and the exit code stays
            // 0.
            Console.WriteLine(loggedIn ? "Logged in as " + args[1] + "." : "Not logged in.");
        }

        foreach (DragonEgg egg in cave.getEggsFromIni()) {
            String where = (egg.inCave ? "in the cave" : "not in the cave") + (egg.inAbandoned ? ", abandoned" : "") + (egg.isHatchling ? ", hatchling" : "");
            Console.WriteLine(egg.dragonName + " (" + egg.imageMd5 + "): " + where + "; habitats: " + String.Join(", ", egg.habitats));
        }

        if (args.Length > 3 && args[3] == "logout") {
            cave.doLogout();
            Console.WriteLine("Logged out.");
        }
        return 0;
    }
}
