/*
 * Declares the contract for loading an audio stream, controlling playback, keeping the screen on
 * and reading bundle paths.
 */
using System.IO;

namespace SimpleAudio
{
    public interface ISimpleAudioPlayer
	{
		bool Load(Stream audioStream);

		void Play();

		void Pause();

		void Stop();

        void KeepPageOn(object page);

        void KeepScreenOnIOS();

        string GetBundlePath();

        string GetIOSBundlePath();

        bool RemoveScreenFlagsAndroid(object page);

        bool RemoveScreenFlagIOS();
    }
}
