/*
 * Keeps a static cache of sound clips, loaded by name from wav files, and builds layered
 * positional effects from them through Fx.Sound. LoadAll has to run before Get, Ignite or Boom can
 * find any clip, because Get returns null for any name that is not yet in the cache. Boom stacks
 * up to six voices, depending on volume, size and sub amount, and muffles the main voice with a
 * low-pass filter by distance to the local player. LightFade is separate and dims a light linearly
 * to zero over its life.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace PyroOverdrive
{
    /// <summary>Sound effects loaded from wav files.</summary>
    public static class Snd
    {
        /// <summary>
        /// Cache keyed by clip name without the extension, so "bang_01" is stored from
        /// "bang_01.wav".
        /// </summary>
        static readonly Dictionary<string, AudioClip> C = new Dictionary<string, AudioClip>();
        static readonly string[] Names = {
            "bang_01","pop_1","fw_02","shot_02","ign_1","ign_2","ign_3","ign_4",
            "crack_1","crack_2","crack_3","boom_m1","boom_m2","boom_m3","boom_m4",
            "boom_l1","boom_l2","bomb_1","bomb_2","bomb_3","bomb_4","bomb_5","fw_06",
            "bang_03","sub_1","sub_2","burst_1","burst_2","piu","jet","thump_1","thump_2",
            "crackle_1","crackle_2","rip",
            "ol_scan","ol_lock","ol_charge","ol_blast","ol_beam","ol_disint","ol_click","ol_ready",
            "lp_loop","lp_click","lp_hot","lp_sizzle",
            "ac_deploy","ac_scan","ac_pulse","ac_thunder","ac_hum",
            "rg_shadow_on","rg_shadow_off","rg_grav_on","rg_grav_loop","rg_off",
            "gl_fire","gl_click","gl_shells","gl_reload",
            "ck_tick","ck_bell","ck_heart","ck_end",
            "ae_on","ae_loop","ae_hit",
            "rf_shot","rf_open","rf_tele","rf_loop",
            "dk_boom","sk_crack","bz_bang","ts_salute","lb_burst",
            "nv_burst","nv_far","zy_boom","mr_boom","bt_pop",
            "mega_tail"
        };

        public static void LoadAll()
        {
            // Indexer assignment, so running LoadAll again replaces entries instead of throwing on
            // duplicate keys.
            for (int i = 0; i < Names.Length; i++) C[Names[i]] = Wav.Load(Names[i] + ".wav");
        }

        public static AudioClip Get(string n)
        {
            AudioClip c;
            // Unknown names and null both give a null clip rather than throwing.
            return n != null && C.TryGetValue(n, out c) ? c : null;
        }

        public static void Ignite(Vector3 pos, AudioMixerGroup grp, Transform follow)
        {
            // The integer Random.Range excludes its upper bound, so this picks one of ign_1 to
            // ign_4.
            Fx.Sound(pos, Get("ign_" + Random.Range(1, 5)), 0.9f, 1.5f, 25f, grp,
                Random.Range(0.95f, 1.06f), follow);
        }

        /// <summary>Pitched explosion with a low-pass by distance and a sub tail.</summary>
        public static void Boom(Vector3 pos, string clip, float pitch, float sub, float vol, float size,
            AudioMixerGroup grp, string subClip = null, float subPitch = 1f)
        {
            // Both ranges grow with size, e.g. size 2 and vol 1.5 give maxD 80 and minD 8.
            float maxD = 40f + size * 20f;
            float minD = (vol > 1f ? 6f : 3f) + size;
            AudioSource src = Fx.Sound(pos, Get(clip), Mathf.Min(1f, vol), minD, maxD, grp,
                pitch * Random.Range(0.97f, 1.03f), null);
            // Volume above 1 is split into a second, lower-pitched voice, e.g. vol 1.5 adds a 0.5
            // layer at 0.8 pitch.
            if (vol > 1f) Fx.Sound(pos, Get(clip), vol - 1f, minD, maxD, grp, pitch * 0.8f, null);
            if (src != null)
            {
                AudioLowPassFilter lp = src.gameObject.AddComponent<AudioLowPassFilter>();
                float t = Mathf.Clamp01(SemiFunc.PlayerLocalDistance(pos) / maxD);
                // Squaring t keeps close blasts bright, e.g. 40 of 80 gives t² 0.25 and a cutoff
                // near 16690 Hz.
                lp.cutoffFrequency = Mathf.Lerp(22000f, 750f, t * t);
            }
            if (size >= 4f && subClip == null) Fx.Sound(pos, Get("crack_2"), Mathf.Min(1f, vol), 3f + size, maxD, grp, 0.7f, null);
            // Without a given subClip, the tail is sub_1, then sub_2 above size 8, then mega_tail
            // above size 18.
            if (sub > 0f) Fx.Sound(pos, Get(subClip ?? (size > 18f ? "mega_tail" : size > 8f ? "sub_2" : "sub_1")), Mathf.Min(1f, vol * sub), 4f + size, maxD * 1.4f, grp, subPitch, null);
            if (size >= 30f) Fx.Sound(pos, Get("mega_tail"), 1f, 10f + size, maxD * 1.6f, grp, 0.8f, null);
        }
    }

    /// <summary>Fades a light's intensity out over its life.</summary>
    public class LightFade : MonoBehaviour
    {
        public float life = 0.5f;
        float t;
        Light l;
        float i0;
        void Start() { l = GetComponent<Light>(); if (l != null) i0 = l.intensity; }
        void Update()
        {
            t += Time.deltaTime;
            // Clamped, so intensity reaches zero at t = life and stays there.
            if (l != null) l.intensity = i0 * Mathf.Clamp01(1f - t / life);
        }
    }
}
