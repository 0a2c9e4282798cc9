/*
 * xUnit makes a new instance per test, so each test gets its own GameSite on a free loopback port,
 * served on a background thread. Dispose stops it, which makes run return. Setting the default web
 * proxy to the site's address sends requests for absolute addresses to the same listener. The
 * checks cover DragonCave's login state and what login.ini keeps: the user name, the SaveCookies
 * choice and Cookie_ sections.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using CaveExplorer.domain;
using CaveExplorer.persistence.dragoncave;
using Xunit;

namespace CaveExplorer.tests {
    //Captcha, login, saved cookies and logout against the stand-in for the game site, hosted in the test's own process
    public class SiteTests : IDisposable {
        private GameSite site = new GameSite(0, "alice", "secret");
        private String url;
        private DragonCave cave;

        public SiteTests() {
            EggCatalogueTests.cleanProgramFolder();
            new Thread(site.run) { IsBackground = true }.Start();
            url = "http://127.0.0.1:" + site.port;
            //The captcha service's fixed addresses reach the stand-in as the proxy
            WebRequest.DefaultWebProxy = new WebProxy(url);
            cave = new DragonCave(url);
        }

        public void Dispose() {
            site.stop();
        }

        //Answers the captcha as a person looking at the picture would
        private String solveCaptcha() {
            String key = cave.getRecaptchaId();
            String challenge = cave.getRecaptchaChallenge(key);
            // The word table is keyed by challenge id, so this works only when
            // getRecaptchaChallenge returns the id the site issued; each call fetches a new
            // challenge.
            return cave.validateRecaptcha(key, challenge, site.words[challenge]);
        }

        private String loginIni() {
            return File.ReadAllText(DomainController.getProgramPath() + "login.ini");
        }

        [Fact]
        public void captchaPicture() {
            Image image = cave.getRecaptchaImage(cave.getRecaptchaChallenge(cave.getRecaptchaId()));
            Assert.Equal(new Size(160, 50), image.Size);
            // An unknown challenge gets a 404 with no body, which comes back as null rather than
            // an exception.
            Assert.Null(cave.getRecaptchaImage("unknown"));
        }

        [Fact]
        public void captchaIsSolved() {
            String key = cave.getRecaptchaId();
            String challenge = cave.getRecaptchaChallenge(key);
            // A wrong answer leaves the word in place, so the same challenge can still be solved
            // next.
            Assert.Null(cave.validateRecaptcha(key, challenge, "wrong"));
            Assert.NotNull(cave.validateRecaptcha(key, challenge, site.words[challenge]));
        }

        [Fact]
        public void login() {
            Assert.False(cave.doLogin("alice", "wrong", solveCaptcha(), false));
            Assert.True(cave.doLogin("alice", "secret", solveCaptcha(), false));
            Assert.True(cave.isLoggedIn());
            Assert.Equal("alice", cave.getLoginName());
            DragonCave next = new DragonCave(url);
            // The user name and a false SaveCookies choice are stored even when cookies aren't.
            Assert.Equal("alice", next.getLastLoginName());
            Assert.False(next.getLastLoginCookiesSaveStatus());
            Assert.DoesNotContain("Cookie_", loginIni());
        }

        [Fact]
        public void savedSession() {
            Assert.True(cave.doLogin("alice", "secret", solveCaptcha(), true));
            Assert.Contains("[Cookie_sid]", loginIni());
            DragonCave next = new DragonCave(url);
            Assert.True(next.loadCookies());
            Assert.Equal("alice", next.getLoginName());

            //Saved later, after a login without saving
            EggCatalogueTests.cleanProgramFolder();
            cave = new DragonCave(url);
            Assert.True(cave.doLogin("alice", "secret", solveCaptcha(), false));
            cave.saveCookies();
            Assert.True(new DragonCave(url).loadCookies());
        }

        [Fact]
        public void logout() {
            Assert.True(cave.doLogin("alice", "secret", solveCaptcha(), true));
            cave.doLogout();
            Assert.False(cave.isLoggedIn());
            Assert.False(new DragonCave(url).loadCookies());
            // Logout removes the saved cookies but keeps the user name and the SaveCookies choice.
            Assert.DoesNotContain("Cookie_", loginIni());
            Assert.Contains("Username=alice", loginIni());
            Assert.Contains("SaveCookies=True", loginIni());
        }
    }
}
