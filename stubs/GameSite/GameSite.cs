// Stand-in for the game site and the captcha service that its login page embeds: one account, and
// pages just rich enough for DragonCave's own code to run against. It is not the real site.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

public class GameSite {
    private const String ACCOUNTLINK = "<html><body><a href=\"/account\">Account</a></body></html>";
    private const String LOGINLINK = "<html><body><a href=\"/login\">Login</a></body></html>";

    //Challenge id to word: only a test that hosts the stand-in reads it, as a person reads the picture
    public readonly Dictionary<String, String> words = new Dictionary<String, String>();
    public readonly int port;

    private HashSet<String> codes = new HashSet<String>();
    private HashSet<String> sessions = new HashSet<String>();
    private Random random = new Random();
    private String siteKey = newId();
    private String username;
    private String password;
    private TcpListener listener;

    public static void Main(String[] args) {
        GameSite site = new GameSite(Int32.Parse(args[0]), args[1], args[2]);
        Console.WriteLine("Stand-in game site and captcha service on http://127.0.0.1:" + site.port + "/");
        site.run();
    }

    //Port 0 takes a free one
    public GameSite(int port, String username, String password) {
        this.username = username;
        this.password = password;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    //Serves one request a connection until stop
    public void run() {
        while (true) {
            try {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    serve(client.GetStream());
                }
            } catch (SocketException) {
                return;
            } catch (ObjectDisposedException) {
                return;
            }
        }
    }

    public void stop() {
        listener.Stop();
    }

    private static String newId() {
        return Guid.NewGuid().ToString("N");
    }

    private void serve(NetworkStream stream) {
        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
        String[] requestLine = reader.ReadLine().Split(' ');
        String sid = null;
        int length = 0;
        for (String line = reader.ReadLine(); !String.IsNullOrEmpty(line); line = reader.ReadLine()) {
            String[] header = line.Split(new char[] { ':' }, 2);
            if (header[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) {
                length = Int32.Parse(header[1]);
            } else if (header[0].Equals("Cookie", StringComparison.OrdinalIgnoreCase)) {
                //Entries that begin with '$' are attributes, and never match
                foreach (String entry in header[1].Split(';')) {
                    if (entry.Trim().StartsWith("sid=")) {
                        sid = entry.Trim().Substring(4);
                    }
                }
            }
        }
        char[] body = new char[length];
        for (int read = 0; read < length; read += reader.Read(body, read, length - read)) { }

        //A proxied request line carries the whole address
        Uri uri = new Uri(new Uri("http://127.0.0.1/"), requestLine[1]);
        NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
        NameValueCollection form = HttpUtility.ParseQueryString(new String(body));
        bool post = requestLine[0] == "POST";
        String setCookie = null;
        byte[] content = null;
        String page;

        if (uri.AbsolutePath == "/recaptcha/api/noscript" && !post) {
            page = query["k"] == siteKey ? newChallenge() : "<html><body>Unknown site key</body></html>";
        } else if (uri.AbsolutePath == "/recaptcha/api/noscript") {
            String id = form["recaptcha_challenge_field"];
            if (id != null && words.ContainsKey(id) && words[id] == form["recaptcha_response_field"]) {
                words.Remove(id);
                String code = newId();
                codes.Add(code);
                page = "<html><body><textarea>" + code + "</textarea></body></html>";
            } else {
                page = newChallenge();
            }
        } else if (uri.AbsolutePath == "/recaptcha/api/image") {
            page = null;
            if (query["c"] != null && words.ContainsKey(query["c"])) {
                content = drawWord(words[query["c"]]);
            }
        } else if (uri.AbsolutePath == "/login" && post && form["username"] == username && form["password"] == password
                   && form["recaptcha_response_field"] == "manual_challenge" && codes.Remove(form["recaptcha_challenge_field"])) {
            sid = newId();
            sessions.Add(sid);
            setCookie = "sid=" + sid + "; path=/; expires=" + DateTime.UtcNow.AddDays(1).ToString("R");
            page = ACCOUNTLINK;
        } else if (uri.AbsolutePath == "/login") {
            page = "<html><body><form method=\"post\" action=\"/login\"><input name=\"username\"><input type=\"password\" name=\"password\">"
                + "<iframe src=\"http://www.google.com/recaptcha/api/noscript?k=" + siteKey + "\"></iframe>"
                + "<input type=\"submit\" name=\"submit\" value=\"Login!\"></form></body></html>";
        } else if (uri.AbsolutePath == "/logout") {
            sessions.Remove(sid);
            page = LOGINLINK;
        } else {
            page = sessions.Contains(sid) ? ACCOUNTLINK : LOGINLINK;
        }

        StringBuilder head = new StringBuilder();
        if (page != null) {
            content = Encoding.UTF8.GetBytes(page);
            head.Append("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n");
        } else if (content != null) {
            head.Append("HTTP/1.1 200 OK\r\nContent-Type: image/png\r\n");
        } else {
            content = new byte[0];
            head.Append("HTTP/1.1 404 Not Found\r\n");
        }
        if (setCookie != null) {
            head.Append("Set-Cookie: ").Append(setCookie).Append("\r\n");
        }
        head.Append("Content-Length: ").Append(content.Length).Append("\r\nConnection: close\r\n\r\n");
        byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(headBytes, 0, headBytes.Length);
        stream.Write(content, 0, content.Length);
    }

    //A new challenge: a random id and a random word of lower-case letters
    private String newChallenge() {
        String id = newId();
        char[] word = new char[6];
        for (int i = 0; i < word.Length; i++) {
            word[i] = (char)('a' + random.Next(26));
        }
        words[id] = new String(word);
        return "<html><body><img src=\"image?c=" + id + "\"></body></html>";
    }

    //A PNG of the word, black on white
    private static byte[] drawWord(String word) {
        using (Bitmap bitmap = new Bitmap(160, 50))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (Font font = new Font(FontFamily.GenericSansSerif, 20)) {
            graphics.Clear(Color.White);
            graphics.DrawString(word, font, Brushes.Black, 8, 8);
            MemoryStream png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
    }
}
