namespace Labyrinth.Framework
{
	/// <summary>
	/// Where sounds are heard from: the audio manager places its listener at this position and
	/// velocity.
	/// </summary>
	public interface IAudioListener : IAudioEmitter
	{
	}
}
