// Stand-in for Unity's UnityEngine.Application and UnityEngine.Screen.
namespace UnityEngine
{
    public static class Application
    {
        // Set by the host (a dedicated server runs in batch mode).
        public static bool isBatchMode { get; set; }

        public static void Quit()
        {
            StubRuntime.QuitRequested = true;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;

        public static int height { get; set; } = 720;
    }
}
