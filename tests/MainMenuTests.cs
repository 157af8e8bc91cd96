/*
 * Covers the main menu's login. Fields are filled in scene 0 and Start is clicked, then the test
 * waits for the button to become interactable again before reading the login message.
 * ValidateUserVRAR can be pointed at an unused port to make the sign-in unreachable, or at a local
 * HttpListener that returns a fixed body, so each answer code maps to one message. A successful
 * answer leaves Start disabled and joins the channel instead.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The main menu's login against the sign-in stand-in, or a listener of the test's own.</summary>
public class MainMenuTests : SceneTest
{
    public MainMenuTests(StubServer server) : base(server) { }

    /// <summary>
    /// Loads scene 0 afresh; two frames let the menu start before its three fields are set.
    /// </summary>
    MainMenuManager Menu(string email, string password, string passcode)
    {
        SceneManager.LoadScene(0);
        Frames(2);
        MainMenuManager menu = Find<MainMenuManager>();
        menu.EmailInputField.text = email;
        menu.PasswordInputField.text = password;
        menu.ChannelPasscodeInputField.text = passcode;
        return menu;
    }

    /// <summary>
    /// Start disables itself while checking and is enabled again once an answer or an error
    /// arrives, which marks the end of the login.
    /// </summary>
    static string Login(MainMenuManager menu)
    {
        menu.StartButton.onClick.Invoke();
        RunUntil(() => menu.StartButton.interactable);
        return menu.LoginMessage.text;
    }

    /// <summary>A sign-in service of the test's own that gives every login this answer.</summary>
    static string Answering(string answer)
    {
        // Each call picks its own free loopback port, so two listeners in one test get separate
        // addresses.
        string prefix = $"http://127.0.0.1:{StubServer.FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The background loop answers each request with the same UTF-8 body and then closes the
        // response.
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return prefix + "ValidateUserVRAR.php";
    }

    [Fact]
    public void EmptyFieldsAndShortPasscodesAreRefusedBeforeAsking()
    {
        // An empty password is refused before any request is made, and " TA " is refused as a
        // passcode once trimmed.
        Assert.Equal("Please fill in all fields to login", Login(Menu("a@b.c", "", "TA9room")));
        Assert.Equal("Invalid Channel Passcode", Login(Menu("a@b.c", "pw", " TA ")));
    }

    [Fact]
    public void AnUnreachableSignInAsksToRetryAndStartIsDisabledWhileChecking()
    {
        MainMenuManager menu = Menu("a@b.c", "pw", "TA9room");
        // A port that was just freed has no listener, so the request cannot connect.
        menu.ValidateUserVRAR = $"http://127.0.0.1:{StubServer.FreePort()}/ValidateUserVRAR.php";
        menu.StartButton.onClick.Invoke();
        // Start is disabled as soon as the click happens, before the request finishes.
        Assert.False(menu.StartButton.interactable);
        Assert.Equal("Cannot login. Please check your connection and retry", Login(menu));
    }

    [Fact]
    public void TheStandInSignInAnswersNotBoughtWithTheProductsName()
    {
        // The default sign-in URL reaches the scenes' stub server, whose answer names the product
        // taken from the passcode.
        Assert.Equal("Your account has not been used for Tooth Atlas 9", Login(Menu("a@b.c", "pw", "TA9room")));
    }

    [Fact]
    public void WrongPasswordAndOtherAnswers()
    {
        MainMenuManager menu = Menu("a@b.c", "pw", "HN3room");
        // Answer "-1" is shown as a wrong user name or password, and "2" as an invalid passcode.
        menu.ValidateUserVRAR = Answering("-1");
        Assert.Equal("Wrong Username/Password", Login(menu));
        menu.ValidateUserVRAR = Answering("2");
        Assert.Equal("Invalid Channel Passcode", Login(menu));
    }

    [Fact]
    public void ABoughtProductJoinsTheChannelWithTheWholePasscodeAndSavesTheLogin()
    {
        // Answer "1" counts as bought. The menu joins the room named by the whole passcode, and it
        // saves the email trimmed and lower-cased and the password trimmed.
        string passcode = "RPD" + System.Guid.NewGuid().ToString("N");
        presenter = new Presenter(url, passcode);
        MainMenuManager menu = Menu(" Someone@Example.com ", " secret ", passcode);
        menu.ValidateUserVRAR = Answering("1");
        menu.StartButton.onClick.Invoke();
        NetworkManager nm = Find<NetworkManager>();
        Joined(nm, passcode);
        Assert.Equal("someone@example.com", PlayerPrefs.GetString("email"));
        Assert.Equal("secret", PlayerPrefs.GetString("password"));
        // After a successful login Start stays disabled.
        Assert.False(menu.StartButton.interactable);
    }

    [Fact]
    public void ForgotPasswordOpensTheVendorsPage()
    {
        Menu("", "", "");
        // Application.openedURL records the address the button asked to open.
        GameObject.Find("Forgot Password Button").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal("https://vendor.example/forgotpassword/", Application.openedURL);
    }
}
