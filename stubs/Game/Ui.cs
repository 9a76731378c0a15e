// Stand-in for the game's screen and input: MessageHud (messages, printed), Console (shown and hidden with
// F5), GameCamera (takes the mouse every frame), ZInput (the mouse, from the keys pressed in this frame)
// and ZCursor.
using UnityEngine;

public class MessageHud
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft,
        Center
    }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool naFrente, bool guardar)
    {
        System.Console.WriteLine("[" + type + "] " + text);
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;

    private static bool visivel;

    public static bool IsVisible()
    {
        return visivel;
    }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.F5)) return;
        visivel = !visivel;
        System.Console.WriteLine(visivel ? "Console shown." : "Console hidden.");
    }
}

public class GameCamera : MonoBehaviour
{
    private void Update()
    {
        UpdateMouseCapture();
    }

    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Visible = false;
    }
}

// The text host has no mouse to move or scroll; buttons are the keys Mouse0 to Mouse2.
public static class ZInput
{
    public static Vector2 GetMouseDelta()
    {
        return Vector2.zero;
    }

    public static float GetMouseScrollWheel()
    {
        return 0f;
    }

    public static bool GetMouseButton(int button)
    {
        return Input.GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static bool GetMouseButtonDown(int button)
    {
        return Input.GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static bool GetMouseButtonUp(int button)
    {
        return Input.GetKeyUp(KeyCode.Mouse0 + button);
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool Visible = true;

    public static void Show()
    {
        Visible = true;
    }
}
