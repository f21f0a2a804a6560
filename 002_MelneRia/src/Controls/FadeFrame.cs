/*
 * Fades the frame in from transparent to opaque over 300 ms each time it finishes navigating.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MelneRia.Controls
{
    /// <summary>
    /// ページが切り替わるたびにフェードインする Frame
    /// </summary>
    public class FadeFrame : Frame
    {
        public FadeFrame()
        {
            Navigated += (s, e) => BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
        }
    }
}
