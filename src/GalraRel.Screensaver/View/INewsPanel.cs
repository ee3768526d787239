using System;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Callback of a news panel when one of its animations has finished.
    /// </summary>
    public delegate void AnimationFinished(object sender, EventArgs e);

    /// <summary>
    /// A panel that shows one article.
    /// </summary>
    public interface INewsPanel
    {
        void RecordVideoPosition();

        void RestoreVideoPosition();
    }
}
