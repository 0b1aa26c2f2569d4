// Stand-in for the SpleenTween tweening library (not the real library): its ease curves as plain formulas.
namespace Il2CppNuiN.SpleenTween
{
    public enum Ease
    {
        Linear,
        InSine, OutSine, InOutSine,
        InQuad, OutQuad, InOutQuad,
        InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart,
        InExpo, OutExpo, InOutExpo,
        InBack, OutBack, InOutBack,
    }

    public static partial class SpleenExt
    {
        // Eased progress for t in [0, 1]: each family has an "in" curve; "out" mirrors it and "in-out" joins both halves.
        public static float GetEase(float t, Ease ease)
        {
            if (ease == Ease.Linear) return t;
            int family = ((int)ease - 1) / 3, kind = ((int)ease - 1) % 3;
            if (kind == 0) return In(family, t);
            if (kind == 1) return 1f - In(family, 1f - t);
            return t < 0.5f ? In(family, 2f * t) * 0.5f : 1f - In(family, 2f - 2f * t) * 0.5f;
        }

        private static float In(int family, float t)
        {
            switch (family)
            {
                case 0: return 1f - System.MathF.Cos(t * System.MathF.PI * 0.5f);
                case 1: return t * t;
                case 2: return t * t * t;
                case 3: return t * t * t * t;
                case 4: return t <= 0f ? 0f : System.MathF.Pow(2f, 10f * t - 10f);
                default: return 2.70158f * t * t * t - 1.70158f * t * t;
            }
        }
    }
}
