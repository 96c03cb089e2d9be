namespace StreamCam
{
    /// <summary>
    /// The few .NET members the files call that .NET Framework 4.8 and Mono lack.
    /// </summary>
    internal static class FrameworkCompat
    {
        extension(Environment)
        {
            /// <summary>
            /// This program's own EasyVision.exe, also under mono and mono-service, where the
            /// process image is another program.
            /// </summary>
            public static string? ProcessPath => typeof(FrameworkCompat).Assembly.Location;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        extension(System.Security.Cryptography.SHA256)
        {
            public static byte[] HashData(byte[] data)
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                return sha.ComputeHash(data);
            }
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }
    }

    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace System.Security.Cryptography
{
    internal static class CryptographicOperations
    {
        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            var difference = left.Length ^ right.Length;
            for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                difference |= left[i] ^ right[i];
            }

            return difference == 0;
        }
    }
}
