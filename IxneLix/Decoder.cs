/*
 * Hands frames from a producer thread to a PictureBox at a steady pace. EnqueueFrame adds images
 * to a queue guarded by _lockObj. StartDecoding runs a background loop that, about every 30 ms,
 * takes at most one frame and posts it to the UI thread, where it replaces the shown image and
 * disposes the old one. StopDecoding clears the flag and waits for the loop to end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace IxneLix
{
    public class Decoder
    {
        /// <summary>
        /// Shared by EnqueueFrame and DecodeLoop, and only touched while _lockObj is held.
        /// </summary>
        private readonly Queue<Image> _frameQueue = new Queue<Image>();
        private readonly object _lockObj = new object();
        private readonly PictureBox _pictureBox;
        private Thread _decodeThread;
        private bool _isDecoding;

        public Decoder(PictureBox pictureBox)
        {
            _pictureBox = pictureBox;
        }

        public void StartDecoding()
        {
            // A second call while the loop runs starts no other thread.
            if (_isDecoding) return;

            _isDecoding = true;
            _decodeThread = new Thread(DecodeLoop);
            _decodeThread.Start();
        }

        public void StopDecoding()
        {
            _isDecoding = false;
            if (_decodeThread != null && _decodeThread.IsAlive)
                _decodeThread.Join();
        }

        private void DecodeLoop()
        {
            while (_isDecoding)
            {
                lock (_lockObj)
                {
                    // At most one frame is taken per pass. A burst of frames is therefore shown
                    // one about every 30 ms, and the rest wait in the queue.
                    if (_frameQueue.Count > 0)
                    {
                        var frame = _frameQueue.Dequeue();
                        // 在 UI 线程更新图像
                        // Posted without waiting, so StopDecoding's Join on the UI thread can't deadlock.
                        // The image it replaces is disposed.
                        _pictureBox.BeginInvoke(new Action(() =>
                        {
                            var shown = _pictureBox.Image;
                            _pictureBox.Image = frame;
                            shown?.Dispose();
                        }));
                    }
                }

                // 控制解码频率
                Thread.Sleep(30); // 控制每帧延迟时间
            }
        }

        public void EnqueueFrame(Image frame)
        {
            lock (_lockObj)
            {
                _frameQueue.Enqueue(frame);
            }
        }
    }
}
