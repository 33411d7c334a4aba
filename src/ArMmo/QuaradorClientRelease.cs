/*
 * Reads this client's release metadata from a bundled JSON resource, falling back to the
 * application version, and turns it into a ticket body that also carries the launcher version.
 * After the first scene loads, if the launcher supplied a ready-file path and a GUID nonce that
 * agree, a persistent helper object runs a coroutine. The coroutine writes an acknowledgement with
 * the process id and release data, then destroys the helper whether or not the write succeeded.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace ArMmo
{
    /// <summary>The exact client build an account may enter the world with.</summary>
    public static class QuaradorClientRelease
    {
        [Serializable]
        public sealed class Metadata
        {
            public int release_sequence;
            public string client_version;
            public int updater_protocol = 1;
        }

        [Serializable]
        private sealed class TicketVersion
        {
            public string client_version, launcher_version;
            public int release_sequence;
        }

        [Serializable]
        private sealed class Ready
        {
            public int pid, release_sequence;
            public string nonce, client_version;
        }

        /// <summary>
        /// Cached after the first read of Current, so the resource is parsed at most once per run.
        /// </summary>
        private static Metadata metadata;
        public static Metadata Current
        {
            get
            {
                if (metadata == null)
                {
                    var asset = Resources.Load<TextAsset>("QuaradorClientRelease");
                    // A missing asset or bad JSON is swallowed here and handled by the default
                    // below.
                    try { metadata = asset ? JsonUtility.FromJson<Metadata>(asset.text) : null; } catch { }
                    // The default leaves release_sequence at 0, which makes ConfirmStartup return
                    // without acknowledging.
                    if (metadata == null) metadata = new Metadata { client_version = Application.version };
                }
                return metadata;
            }
        }
        public static string TicketBody() => JsonUtility.ToJson(new TicketVersion
        {
            client_version = Current.client_version ?? Application.version,
            launcher_version = Environment.GetEnvironmentVariable("QUARADOR_LAUNCHER_VERSION") ?? "",
            release_sequence = Current.release_sequence
        });

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ConfirmStartup()
        {
            if (QuaradorAccount.IsolatedTestMode || Current.release_sequence < 1) return;
            string file = Environment.GetEnvironmentVariable("QUARADOR_LAUNCH_READY_FILE"), nonce = Environment.GetEnvironmentVariable("QUARADOR_LAUNCH_NONCE");
            // The file name must be exactly "ready-" + nonce + ".json", so a nonce of abc-...
            // expects a path ending in ready-abc-....json; any mismatch skips the acknowledgement.
            if (string.IsNullOrEmpty(file) || !Guid.TryParse(nonce, out _) || Path.GetFileName(file) != "ready-" + nonce + ".json") return;
            // The empty component exists only so a MonoBehaviour can host the coroutine.
            var runner = new GameObject("Launcher startup confirmation").AddComponent<QuaradorLauncherReady>();
            UnityEngine.Object.DontDestroyOnLoad(runner.gameObject);
            runner.StartCoroutine(WriteReady(file, nonce, runner));
        }

        private static IEnumerator WriteReady(string file, string nonce, MonoBehaviour runner)
        {
            // Waits one frame and then its end, so the acknowledgement follows a rendered frame.
            yield return null; yield return new WaitForEndOfFrame();
            try
            {
                // Writing to a temporary file and then moving it means the ready file appears only
                // once its content is complete.
                string temp = file + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(new Ready
                {
                    pid = Process.GetCurrentProcess().Id, nonce = nonce,
                    release_sequence = Current.release_sequence, client_version = Current.client_version
                }));
                File.Move(temp, file);
            }
            catch (Exception caught) { UnityEngine.Debug.LogWarning("Launcher startup acknowledgement failed: " + caught.GetType().Name); }
            UnityEngine.Object.Destroy(runner.gameObject);
        }
    }
    public sealed class QuaradorLauncherReady : MonoBehaviour { }
}
