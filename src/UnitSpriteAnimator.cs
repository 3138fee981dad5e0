/*
 * Animates a UI Image through sprite arrays in two modes: a one-shot sequence started by PlayOnce,
 * and otherwise an idle cycle that plays the idle frames once after a random 2.25 to 4.25 second
 * wait, then rests on idle frame 0 and waits again. Configure must run first, since Update does
 * nothing without an image. A one-shot takes over from the idle cycle and, when done, leaves its
 * final frame showing until the next idle cycle starts; SetIdlePaused freezes only the idle mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class UnitSpriteAnimator : MonoBehaviour
    {
        private const float FrameDuration = 1f / 12f;
        private const float IdleFrameDuration = 0.2f;
        private const float IdleCycleMinDelay = 2.25f;
        private const float IdleCycleMaxDelay = 4.25f;
        private UnityEngine.UI.Image image;
        private Sprite[] idleFrames;
        private Sprite[] oneShotFrames;
        private Sprite oneShotFinalFrame;
        private float oneShotFrameDuration = FrameDuration;
        /// <summary>
        /// Frame that shows for oneShotExtraHoldDuration on top of the normal frame duration; -1
        /// matches no frame.
        /// </summary>
        private int oneShotExtraHoldFrameIndex = -1;
        private float oneShotExtraHoldDuration;
        /// <summary>
        /// Idle frame whose display time is replaced by idleHoldDuration instead of extended,
        /// unlike the one-shot hold; -1 matches no frame.
        /// </summary>
        private int idleHoldFrameIndex = -1;
        private float idleHoldDuration;
        private float frameTimer;
        private float idleDelayTimer;
        private int frameIndex;
        private bool playingOneShot;
        private bool playingIdleCycle;
        private bool idlePaused;

        public void Configure(Image targetImage, Sprite[] idle, bool playSummon, int holdFrameIndex = -1, float holdDuration = 0f)
        {
            image = targetImage;
            idleFrames = idle;
            idleHoldFrameIndex = holdFrameIndex;
            idleHoldDuration = Mathf.Max(0f, holdDuration);
            playingOneShot = false;
            playingIdleCycle = false;
            idlePaused = false;
            frameTimer = 0f;
            idleDelayTimer = NextIdleDelay();
            frameIndex = 0;
            if (image != null)
            {
                image.sprite = idleFrames != null && idleFrames.Length > 0 ? idleFrames[0] : null;
            }
        }

        public void PlayOnce(Sprite[] frames, Sprite finalFrame, float frameDuration, int extraHoldFrameIndex = -1, float extraHoldDuration = 0f)
        {
            if (image == null || frames == null || frames.Length == 0)
            {
                return;
            }

            oneShotFrames = frames;
            // A null final frame falls back to the last sequence frame, so oneShotFinalFrame is
            // set for every sequence started here.
            oneShotFinalFrame = finalFrame != null ? finalFrame : frames[frames.Length - 1];
            // Non-positive durations fall back to 1/12 s; e.g. 6 frames with extraHoldFrameIndex 5
            // and 0.3 s extra run for 6/12 + 0.3 = 0.8 s.
            oneShotFrameDuration = frameDuration > 0f ? frameDuration : FrameDuration;
            oneShotExtraHoldFrameIndex = extraHoldFrameIndex;
            oneShotExtraHoldDuration = Mathf.Max(0f, extraHoldDuration);
            playingOneShot = true;
            playingIdleCycle = false;
            frameTimer = 0f;
            frameIndex = 0;
            image.sprite = oneShotFrames[0];
        }

        public void SetIdlePaused(bool paused)
        {
            idlePaused = paused;
            // Unpausing, or pausing during a one-shot, only stores the flag: the idle countdown
            // resumes where it stopped, and a running one-shot still finishes.
            if (!idlePaused || image == null || playingOneShot)
            {
                return;
            }

            playingIdleCycle = false;
            frameTimer = 0f;
            frameIndex = 0;
            if (idleFrames != null && idleFrames.Length > 0)
            {
                image.sprite = idleFrames[0];
            }
        }

        private void Update()
        {
            if (image == null)
            {
                return;
            }

            if (!playingOneShot)
            {
                if (idlePaused)
                {
                    return;
                }

                UpdateIdle();
                return;
            }

            // Ends one-shot mode rather than indexing a missing or empty sequence.
            if (oneShotFrames == null || oneShotFrames.Length == 0)
            {
                playingOneShot = false;
                return;
            }

            frameTimer += Time.deltaTime;
            float currentDuration = oneShotFrameDuration + (frameIndex == oneShotExtraHoldFrameIndex ? oneShotExtraHoldDuration : 0f);
            if (frameTimer < currentDuration)
            {
                return;
            }

            frameTimer = 0f;
            frameIndex++;
            if (frameIndex >= oneShotFrames.Length)
            {
                playingOneShot = false;
                frameIndex = 0;
                frameTimer = 0f;
                // The final frame stays up until an idle cycle 2.25 to 4.25 s later, or a pause,
                // resets to idle frame 0; with fewer than two idle frames no idle cycle replaces
                // it.
                idleDelayTimer = NextIdleDelay();
                image.sprite = oneShotFinalFrame != null
                    ? oneShotFinalFrame
                    : idleFrames != null && idleFrames.Length > 0 ? idleFrames[0] : oneShotFrames[oneShotFrames.Length - 1];
                return;
            }

            image.sprite = oneShotFrames[frameIndex];
        }

        private void UpdateIdle()
        {
            if (idleFrames == null || idleFrames.Length <= 1)
            {
                return;
            }

            if (!playingIdleCycle)
            {
                idleDelayTimer -= Time.deltaTime;
                if (idleDelayTimer > 0f)
                {
                    return;
                }

                playingIdleCycle = true;
                frameTimer = 0f;
                frameIndex = 0;
                image.sprite = idleFrames[0];
            }

            frameTimer += Time.deltaTime;
            // With 4 idle frames, hold index 2 and a 0.5 s hold, one cycle lasts 0.2 + 0.2 + 0.5 +
            // 0.2 = 1.1 s.
            float currentDuration = frameIndex == idleHoldFrameIndex && idleHoldDuration > 0f ? idleHoldDuration : IdleFrameDuration;
            if (frameTimer < currentDuration)
            {
                return;
            }

            frameTimer = 0f;
            frameIndex++;
            if (frameIndex >= idleFrames.Length)
            {
                playingIdleCycle = false;
                frameIndex = 0;
                idleDelayTimer = NextIdleDelay();
                image.sprite = idleFrames[0];
                return;
            }

            image.sprite = idleFrames[frameIndex];
        }

        private static float NextIdleDelay()
        {
            return Random.Range(IdleCycleMinDelay, IdleCycleMaxDelay);
        }
    }
}
