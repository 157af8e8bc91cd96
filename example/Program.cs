// Starts on scene 0 and logs in with the e-mail, password and channel passcode given as arguments,
// then prints what the main menu shows. STUB_SERVER is the address of the stand-in server.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

Scenes.Register(Environment.GetEnvironmentVariable("STUB_SERVER") ?? "http://127.0.0.1:3000");
SceneManager.LoadScene(0);
Engine.Frame();
Engine.Frame();

MainMenuManager menu = UnityEngine.Object.FindObjectOfType<MainMenuManager>();
menu.EmailInputField.text = args.Length > 0 ? args[0] : "";
menu.PasswordInputField.text = args.Length > 1 ? args[1] : "";
menu.ChannelPasscodeInputField.text = args.Length > 2 ? args[2] : "";
menu.StartButton.onClick.Invoke();

for (Stopwatch clock = Stopwatch.StartNew(); !menu.StartButton.interactable && clock.Elapsed.TotalSeconds < 20; Thread.Sleep(15))
{
    Engine.Frame();
}
Console.WriteLine("Main menu: " + menu.LoginMessage.text);
