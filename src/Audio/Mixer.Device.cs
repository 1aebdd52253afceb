/*
 * The mixer's device thread. Run opens a waveOut device as 32-bit float, or as 16-bit PCM where
 * the driver refuses float, and keeps BlockCount blocks queued: each free block is mixed under
 * _lock, handed to the device, and counted in _queuedFrames until the device returns it. The
 * device signals an event as each block comes back. The thread closes the device and ends once
 * IdleCloseFrames of silence have passed with no voice left, or at once on Dispose.
 */
using System.Runtime.InteropServices;
using static EyeRest.Interop.Native;

namespace EyeRest.Audio;

sealed partial class Mixer
{
	private unsafe void Run(object? self)
	{
		using var returned = new AutoResetEvent(false);
		var format = Format(true);
		var device = Open(ref format, returned);
		if (device == IntPtr.Zero)
		{
			format = Format(false);
			device = Open(ref format, returned);
		}

		if (device == IntPtr.Zero)
		{
			// No device: what was asked for cannot play, and a later Play tries again.
			lock (_lock)
			{
				_voices.Clear();
				if (_thread == self) _thread = null;
			}
			return;
		}

		var isFloat = format.wFormatTag == 3;
		var bytes = BlockFrames * format.nBlockAlign;
		var size = (uint)sizeof(WAVEHDR);
		var headers = (WAVEHDR*)NativeMemory.AllocZeroed((nuint)BlockCount, size);
		var queued = new bool[BlockCount];
		var mix = new float[BlockFrames * 2];
		uint rng = 0x9E3779B9;
		long silence = 0;

		for (var i = 0; i < BlockCount; i++)
		{
			headers[i].lpData = (IntPtr)NativeMemory.AllocZeroed((nuint)bytes);
			headers[i].dwBufferLength = (uint)bytes;
			waveOutPrepareHeader(device, (IntPtr)(headers + i), size);
		}

		try
		{
			while (true)
			{
				for (var i = 0; i < BlockCount; i++)
				{
					var h = headers + i;
					if (queued[i])
					{
						if ((h->dwFlags & WHDR_DONE) == 0) continue;
						queued[i] = false;
						lock (_lock) _queuedFrames -= BlockFrames;
					}

					bool quiet;
					lock (_lock)
					{
						// Deciding to close and clearing _thread under one lock means a Play either
						// lands before the decision or starts a new thread after it.
						if (_disposed || (silence >= IdleCloseFrames && _voices.Count == 0))
						{
							if (_thread == self) _thread = null;
							return;
						}
						quiet = MixBlock(mix);
						_queuedFrames += BlockFrames;
					}
					silence = quiet ? silence + BlockFrames : 0;

					if (isFloat) Marshal.Copy(mix, 0, h->lpData, mix.Length);
					else ToPcm16(mix, (short*)h->lpData, ref rng);
					h->dwFlags &= ~WHDR_DONE;
					queued[i] = true;
					waveOutWrite(device, (IntPtr)h, size);
				}

				// The device signals as each block comes back; the timeout only bounds a lost signal.
				returned.WaitOne(100);
			}
		}
		finally
		{
			// Reset returns every queued block, so each can be unprepared and freed.
			waveOutReset(device);
			for (var i = 0; i < BlockCount; i++)
			{
				waveOutUnprepareHeader(device, (IntPtr)(headers + i), size);
				NativeMemory.Free((void*)headers[i].lpData);
			}
			waveOutClose(device);
			NativeMemory.Free(headers);
		}
	}

	private static IntPtr Open(ref WAVEFORMATEX format, AutoResetEvent returned) =>
		waveOutOpen(out var device, WAVE_MAPPER, ref format, returned.SafeWaitHandle.DangerousGetHandle(),
			IntPtr.Zero, CALLBACK_EVENT) == 0 ? device : IntPtr.Zero;
}
