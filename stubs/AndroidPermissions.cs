// Stand-in for the Android permissions plug-in (a device, not its code): every permission asked
// for is granted at once and the granted action is called with its name.
using System;

public class AndroidPermissionCallback
{
    internal readonly Action<string> onGranted, onDenied;

    public AndroidPermissionCallback(Action<string> onGrantedCallback, Action<string> onDeniedCallback)
    {
        onGranted = onGrantedCallback;
        onDenied = onDeniedCallback;
    }
}

public static class AndroidPermissionsManager
{
    public static void RequestPermission(string[] permissionNames, AndroidPermissionCallback callback)
    {
        foreach (string permission in permissionNames)
        {
            UnityEngine.Debug.Log("Permission asked: " + permission);
            callback.onGranted(permission);
        }
    }
}
