namespace Core.Classes
{
    /// <summary>
    /// Colour animations for buttons. Like MAUI's own view animations, the task's result is true
    /// when the animation was cancelled and false when it ran to its end.
    /// </summary>
    public static class ZenAnimation
    {
        private const string BackgroundAnimationName = "ZenButtonBackground";

        public static Task<bool> ChangeButtonBackgroundColorTo(Button button, Color color, uint length = 250, Easing easing = null)
        {
            if (button == null || color == null)
            {
                return Task.FromResult(true);
            }

            var from = button.BackgroundColor;

            // Without a platform handler there is no animation ticker, so the colour is set at once.
            if (button.Handler == null || from == null || length == 0)
            {
                button.AbortAnimation(BackgroundAnimationName);
                button.BackgroundColor = color;
                return Task.FromResult(false);
            }

            var tcs = new TaskCompletionSource<bool>();
            var animation = new Animation(t => button.BackgroundColor = Blend(from, color, t), 0, 1);
            animation.Commit(button, BackgroundAnimationName, 16, length, easing ?? Easing.Linear,
                (_, cancelled) =>
                {
                    if (!cancelled)
                    {
                        button.BackgroundColor = color;
                    }
                    tcs.TrySetResult(cancelled);
                });
            return tcs.Task;
        }

        private static Color Blend(Color from, Color to, double t)
        {
            return Color.FromRgba(
                from.Red + (to.Red - from.Red) * t,
                from.Green + (to.Green - from.Green) * t,
                from.Blue + (to.Blue - from.Blue) * t,
                from.Alpha + (to.Alpha - from.Alpha) * t);
        }
    }
}
