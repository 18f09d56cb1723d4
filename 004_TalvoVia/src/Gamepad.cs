using SFML.Window;

namespace TalvoVia;

/// <summary>Joystick buttons polled once per frame, with pressed/released edges like the keyboard's.</summary>
public sealed class Gamepad
{
    private const uint MaxPads = 4;
    private const uint MaxButtons = 16;
    private readonly InputState<(uint Pad, uint Button)> buttons = new();

    /// <summary>Reads every connected pad's buttons; a change since the last poll is a press or release.</summary>
    public void Poll()
    {
        Joystick.Update();
        for (uint pad = 0; pad < MaxPads; pad++)
        {
            var connected = Joystick.IsConnected(pad);
            for (uint button = 0; button < MaxButtons; button++)
            {
                if (connected && Joystick.IsButtonPressed(pad, button))
                {
                    buttons.Press((pad, button));
                }
                else
                {
                    buttons.Release((pad, button));
                }
            }
        }
    }

    /// <summary>Clears this frame's edges; held buttons stay down.</summary>
    public void EndFrame() => buttons.EndFrame();
}
