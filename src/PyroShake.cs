/*
 * Shakes the camera by how big an explosion is. Size below 3 gives a light shake, below 6 a medium
 * one, and anything larger a heavy one. Only the heavy tier spawns a PyroShake object. That object
 * adds decaying random impact pulses over its duration and owns an orange vignette for the local
 * player in range.
 */
using UnityEngine;

namespace PyroOverdrive
{
    public class PyroShake : MonoBehaviour
    {
        private Vector3 pos;

        private float dur;

        private float str;

        private float range;

        private float t;

        private float next;

        public static void Kick(Vector3 pos, float size)
        {
            GameDirector director = GameDirector.instance;
            if (director == null || director.CameraShake == null || director.CameraImpact == null)
            {
                return;
            }
            // Shake reach grows with size. For example, size 4 reaches 10 + 20 = 30 units.
            float range = 10f + size * 5f;
            if (size < 3f)
            {
                director.CameraImpact.ShakeDistance(1.5f, 2f, range, pos, 0.08f);
                director.CameraShake.ShakeDistance(1f, 2f, range, pos, 0.12f);
                return;
            }
            if (size < 6f)
            {
                director.CameraImpact.ShakeDistance(5f, 3f, range, pos, 0.12f);
                director.CameraShake.ShakeDistance(3f, 3f, range, pos, 0.3f);
                return;
            }
            director.CameraImpact.ShakeDistance(10f, 4f, range, pos, 0.15f);
            director.CameraShake.ShakeDistance(6f, 4f, range, pos, 0.6f);
            // From here on only the heavy tier runs, which is size 6 and up.
            PyroShake pyroShake = new GameObject("PyroShake").AddComponent<PyroShake>();
            pyroShake.pos = pos;
            pyroShake.range = range;
            // For size 10, the pulses last 0.5 + 0.5 = 1 s and start at strength 2 + 4 = 6.
            pyroShake.dur = 0.5f + size * 0.05f;
            pyroShake.str = 2f + size * 0.4f;
            // A throw inside the vignette call is swallowed, so the shake itself still happens.
            try
            {
                if (PostProcessing.Instance != null && SemiFunc.PlayerLocalDistance(pos) < range)
                {
                    // The vignette is tied to the new PyroShake object, which is destroyed once
                    // dur has elapsed.
                    PostProcessing.Instance.VignetteOverride(new Color(1f, 0.4f, 0.08f), 0.45f, 0.6f, 25f, 3f, 0.2f, pyroShake.gameObject);
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void Update()
        {
            t += Time.deltaTime;
            next -= Time.deltaTime;
            GameDirector director = GameDirector.instance;
            // The object also removes itself if the director or its impact shaker goes away
            // mid-effect.
            if (t >= dur || director == null || director.CameraImpact == null)
            {
                Destroy(gameObject);
                return;
            }
            if (next <= 0f)
            {
                next = Random.Range(0.05f, 0.13f);
                // Strength falls linearly to zero over dur and is jittered by 0.5–1.2. At t =
                // dur/2 with str 6, a pulse ranges from 1.5 to 3.6.
                director.CameraImpact.ShakeDistance(str * (1f - t / dur) * Random.Range(0.5f, 1.2f), 4f, range, pos, 0.07f);
            }
        }
    }
}
