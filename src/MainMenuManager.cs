/*
 * Drives the login screen. Login disables the start button and runs a coroutine that checks the
 * three input fields, splits the channel passcode into a three-character product ID and the rest,
 * and posts the email, password and product ID to a validation endpoint. The reply is parsed as an
 * integer status. A status of 1 hands the product ID to the asset loader and connects the network
 * manager with the full passcode; any other outcome shows a message and re-enables the button.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour {
	public NetworkManager networkManager;
	public Button StartButton;
	public GameObject RegistrationPanel;
	public Text LoginMessage;
	public InputField EmailInputField, PasswordInputField, ChannelPasscodeInputField;
	public string ValidateUserVRAR = "https://api.vendor.example/ValidateUserVRAR.php";

	void Start () {
		Screen.orientation = ScreenOrientation.Portrait;
		SettingsPanelManager.currentMode = "VR";
	}

	public void Login () {
		// The button stays disabled while the request runs; every exit except a successful login
		// turns it back on.
		StartButton.interactable = false;
		StartCoroutine(CheckIfUserValid());
	}
	void Awake () {
		Application.targetFrameRate = 15;
	}

	IEnumerator CheckIfUserValid () {
		//Check if all fields are filled
		if (string.IsNullOrEmpty(EmailInputField.text) || string.IsNullOrEmpty(PasswordInputField.text) || string.IsNullOrEmpty(ChannelPasscodeInputField.text)) {
			LoginMessage.text = "Please fill in all fields to login";
			StartButton.interactable = true;
			yield break;
		}

		//Check if channel passcode is valid
		if (ChannelPasscodeInputField.text.Trim().Length < 3) {
			LoginMessage.text = "Invalid Channel Passcode";
			StartButton.interactable = true;
			yield break;
		}
		
		//Strip whitespace and convert all email to lower case
		string email = EmailInputField.text.Trim().ToLower();
		string password = PasswordInputField.text.Trim();
		string channelPasscode = ChannelPasscodeInputField.text.Trim();

		string productID = channelPasscode.Substring(0, 3);
		string channelName = channelPasscode.Substring(3);
		Debug.Log(email);

		//Validate if user is valid
		WWWForm form = new WWWForm();
		form.AddField("email", email);
		form.AddField("password", password);
		form.AddField("product_id", productID);
		WWW w = new WWW(ValidateUserVRAR, form);

		yield return w;
		
		//Check if server is unreachable
		if(w.error != null) {
			print (w.error);
			LoginMessage.text = "Cannot login. Please check your connection and retry";
			StartButton.interactable = true;
		} else {
			//Compare retrieved data with our data to allow login
			Debug.Log ("User Purchased: " + w.text);
			int validStatus = 0;
			// A reply that is not an integer leaves validStatus at 0, so it takes the status-0
			// branch.
			int.TryParse(w.text, out validStatus);
			if (validStatus == 1) {
				//Login success
				FindObjectOfType<AssetLoaderManager>().productID = productID;
				networkManager.Connect(channelPasscode);
				
				//Save login info for easy login next time
				PlayerPrefs.SetString("email", email);
				PlayerPrefs.SetString("password", password);
				PlayerPrefs.Save();
			} else if (validStatus == 0){
				// A product ID matching none of these four leaves LoginMessage showing its
				// previous text.
				if (productID == "TA9") {
					LoginMessage.text = "Your account has not been used for Tooth Atlas 9";
				} else if (productID == "OA3") {
					LoginMessage.text = "Your account has not been used for Occlusion Atlas 3";
				} else if (productID == "RPD") {
					LoginMessage.text = "Your account has not been used for Removable Partial Dentures";
				} else if (productID == "HN3") {
					LoginMessage.text = "Your account has not been used for Head & Neck Anatomy 3";
				}
				StartButton.interactable = true;
			} else if (validStatus == -1) {
				LoginMessage.text = "Wrong Username/Password";
				StartButton.interactable = true;
			} else {
				LoginMessage.text = "Invalid Channel Passcode";
				StartButton.interactable = true;
			}
		}
		//cleanup
		w.Dispose();
	}

	public void ForgotPassword () {
		Application.OpenURL("https://vendor.example/forgotpassword/");
	}
}
