/*
 * Creates one persistent controller on non-mobile platforms before the first scene loads. F11
 * toggles it between borderless fullscreen at the monitor's resolution and a window of the last
 * windowed size. The choice is saved at once and restored at the next start. In the editor the
 * display mode is never changed.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Quarador.Local
{
    public sealed class LocalWindowControls : MonoBehaviour
    {
        const string Preference = "quarador.display.fullscreen";
        /// <summary>
        /// This is the last windowed size; 1600×900 applies if the window is restored before any
        /// size has been captured.
        /// </summary>
        static Vector2Int windowSize = new(1600, 900);
        static LocalWindowControls instance;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            if (Application.isMobilePlatform || instance) return;
            instance = new GameObject("Local window controls").AddComponent<LocalWindowControls>();
            DontDestroyOnLoad(instance.gameObject);
            // Only a stored 1 restores fullscreen; a missing preference reads as 0.
            if (!Application.isEditor && LocalPreferences.GetInt(Preference) == 1) SetFullscreen(true);
        }
        void Update() { if (Keyboard.current?.f11Key.wasPressedThisFrame ?? false) ToggleFullscreen(); }
        public static void ToggleFullscreen() { SetFullscreen(!Screen.fullScreen); }
        public static void SetFullscreen(bool fullscreen)
        {
            if (Application.isEditor) return;
            if (fullscreen)
            {
                // The size is captured only while windowed, so going fullscreen again does not
                // overwrite it with the screen resolution.
                if (!Screen.fullScreen) windowSize = new Vector2Int(Screen.width, Screen.height);
                var resolution = Screen.currentResolution;
                Screen.SetResolution(resolution.width, resolution.height, FullScreenMode.FullScreenWindow);
            }
            else Screen.SetResolution(windowSize.x, windowSize.y, FullScreenMode.Windowed);
            // Saved immediately so the choice survives a crash as well as a normal quit.
            LocalPreferences.SetInt(Preference, fullscreen ? 1 : 0);
            LocalPreferences.Save();
        }
    }
}
