// Stand-in for the phone's sound player (SimpleAudio.ISimpleAudioPlayer, which MainActivity hands App):
// this machine has no speaker, so Play puts a line on the screen saying the sound played; the screen
// flags only hold whether the screen is kept on.
using System;
using System.IO;
using SimpleAudio;

class SpeakerAndScreen : ISimpleAudioPlayer
{
    /// <summary>
    /// Static and shared by all instances; the Keep methods set it and the Remove methods clear it,
    /// whatever page is passed.
    /// </summary>
    public static bool KeptOn;
    byte[] sound;

    /// <summary>
    /// Reads the whole stream into memory and always returns true; Play needs a Load first, since
    /// sound is null until then.
    /// </summary>
    public bool Load(Stream audioStream)
    {
        using (var copy = new MemoryStream())
        {
            audioStream.CopyTo(copy);
            sound = copy.ToArray();
        }
        return true;
    }

    public void Play()
    {
        Console.WriteLine("(sound played: " + sound.Length + " bytes)");
    }

    // Play is over at once: nothing to pause or stop.
    public void Pause()
    {
    }

    public void Stop()
    {
    }

    public void KeepPageOn(object page)
    {
        KeptOn = true;
    }

    public void KeepScreenOnIOS()
    {
        KeptOn = true;
    }

    public bool RemoveScreenFlagsAndroid(object page)
    {
        KeptOn = false;
        return true;
    }

    public bool RemoveScreenFlagIOS()
    {
        KeptOn = false;
        return true;
    }

    // There is no app bundle on this machine.
    public string GetBundlePath()
    {
        return null;
    }

    public string GetIOSBundlePath()
    {
        return null;
    }
}
