using System;

namespace Fenlator
{
    // Double-Ctrl / Double-Shift / Double-Alt detection.
    // Feed each keydown once, and the same key's keyup once; the detector pairs
    // each down with its matching up internally. Anything that makes the press
    // not-a-tap (a combo, auto-repeat, the key held too long) resets the
    // detector.
    internal class TapDetector
    {
        /// <summary>
        /// Any of these codes counts as the key: the generic, left and right variants.
        /// </summary>
        private readonly uint[] vks;
        /// <summary>
        /// Modifiers that, if already held when the key goes down, make the press part of a combo.
        /// </summary>
        private readonly int[] blockingMods;

        private bool down;      // between this key's keydown and keyup
        private bool clean;     // this press qualifies as a standalone tap
        private int downAt;
        private int lastTapAt;  // time the previous clean tap ended

        public TapDetector(uint[] vks, int[] blockingMods)
        {
            this.vks = vks;
            this.blockingMods = blockingMods;
        }

        public bool Matches(uint vk) { return Array.IndexOf(vks, vk) >= 0; }

        // Key down.
        public void Down(int now)
        {
            if (down) return;   // ignore auto-repeat
            down = true;
            downAt = now;
            clean = true;
            foreach (int vk in blockingMods)
                if ((Native.GetAsyncKeyState(vk) & 0x8000) != 0)
                {
                    clean = false;   // modifier already held -> part of a combo
                    lastTapAt = 0;
                }
        }

        // Key up. Returns true when this completes a double tap.
        public bool Up(int now, int intervalMs)
        {
            if (!down) return false;
            down = false;

            // Not clean, or held over 350 ms: not a tap, and any pending first tap is discarded.
            if (!clean || now - downAt > 350) { lastTapAt = 0; return false; }

            // lastTapAt of zero means no first tap is pending. The interval runs from the first
            // release to the second. With 400 ms, releases at 1000 and 1380 fire.
            bool doubled = lastTapAt != 0 && now - lastTapAt <= intervalMs;
            // Cleared so a third tap starts a new pair instead of firing again.
            if (doubled) { lastTapAt = 0; return true; }

            lastTapAt = now;
            return false;
        }

        /// <summary>
        /// Called on any other key's keydown. It drops the current press and the pending tap.
        /// </summary>
        public void Cancel() { clean = false; lastTapAt = 0; }
    }

    // Ctrl+Alt chord: both must be pressed together, then released without any
    // other key in between. Only fires once, the moment both are released.
    internal class ChordDetector
    {
        /// <summary>
        /// ctrl and alt record which is held. armed is set once both are down, and dirty once
        /// another key or modifier joined in.
        /// </summary>
        private bool ctrl, alt, armed, dirty;
        private int start;

        private static bool IsCtrl(uint vk) { return vk == 0x11 || vk == 0xA2 || vk == 0xA3; }
        private static bool IsAlt(uint vk) { return vk == 0x12 || vk == 0xA4 || vk == 0xA5; }

        // Returns true the moment the chord completes.
        public bool Feed(uint vk, bool down, bool up, int now, bool otherMods)
        {
            bool c = IsCtrl(vk), a = IsAlt(vk);

            if (down)
            {
                if (!c && !a) { if (ctrl || alt) dirty = true; return false; }
                // The first of the two going down starts a fresh attempt. It is dirty only if
                // Shift or Win is already held.
                if (!ctrl && !alt) dirty = otherMods;
                if (c) ctrl = true; else alt = true;
                if (otherMods) dirty = true;
                // Timing starts when both are down, not at the first press.
                if (ctrl && alt && !armed) { armed = true; start = now; }
                return false;
            }
            if (up && (c || a))
            {
                if (c) ctrl = false; else alt = false;
                if (!ctrl && !alt)
                {
                    // Fires only if nothing dirtied the attempt and the last release is within
                    // 1500 ms of both going down. State is cleared either way.
                    bool fired = armed && !dirty && now - start <= 1500;
                    armed = false; dirty = false;
                    return fired;
                }
            }
            return false;
        }
    }
}
