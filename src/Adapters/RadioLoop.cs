using System;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// The game thread's side of the radio: the page's messages, every frame, and the end. It does
/// for the session what the session can't do for itself: take the sound's failure from FMOD, put
/// the slider's volume into the setting, log a file that couldn't be written, and give the
/// keyboard back when the plug-in goes.
/// </summary>
internal sealed class RadioLoop(RadioSession session, RadioPage page, FmodOutput fmod, RadioFiles files, SavedVolume savedVolume, Action<string> log)
{
    public void OnPageMessage(string message)
    {
        if (PageCommand.Parse(message) is { } command)
        {
            session.Handle(command);
            return;
        }
        log("The page sent a message the radio doesn't know: " + message);
    }

    public void Update(float now)
    {
        session.Update(now);
        fmod.Update();
        if (fmod.TakeFailure())
        {
            session.OnSoundFailed();
        }
        // After the session, so a setting it changed reaches it outside its own commands.
        Keep();
    }

    /// <summary>The plug-in is going. What plays is kept for the next load and stopped.</summary>
    public void Shutdown()
    {
        session.Shutdown();
        Keep();
        // A text field that had the keyboard would keep it from the game.
        page.SetTyping(false);
    }

    private void Keep()
    {
        savedVolume.Save();
        if (files.TakeProblem() is { } problem)
        {
            log(problem);
        }
    }
}
