/*
 * Renders the pedal LEDs on Unity's main thread as one solid colour and hands each finished frame
 * to the pedal's worker thread. Update builds a fresh LedColorBuffer only when the pedal, its LED
 * count or the frame colour has changed, then asks the pedal's LED service to send it. The worker
 * fetches that buffer through GetBufferForTransmission, which marks it as in transmission. While
 * that mark is set, Update leaves the buffer alone. The colour is black unless LedMediatorMaster
 * is running and is in idle rendering, Game or Background. Otherwise the colour is the pedal's
 * default solid colour scaled by the idle-mode brightness.
 */
using System.Collections.Generic;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;
using ServicesAndManagers;
using UnityEngine;

namespace Mediators.LedRendering
{
    public class LedMediatorPedals : SingletonMonoBehaviour<LedMediatorPedals>
    {
        // Swapped by the main thread, marked and read by the pedal's worker.
        private static volatile LedColorBuffer currentBuffer = new LedColorBuffer(new List<SimDeviceLed>());

        /// <summary>
        /// Cache of the last rendered frame, used to skip identical frames.
        /// </summary>
        private SimSportsPedal lastPedal;
        private Color lastColor;
        /// <summary>
        /// Starts at -1, so the first frame with any LED count never matches and is always
        /// rendered.
        /// </summary>
        private int lastLedCount = -1;

        /// <summary>
        /// Called by the pedal's worker. It returns the shared buffer rather than a copy, so
        /// trimming it here changes the same list that Update published.
        /// </summary>
        public static LedColorBuffer GetBufferForTransmission()
        {
            var buffer = currentBuffer;
            // Once this is set, Update returns early and stops replacing the buffer.
            buffer.isBeingTransmitted = true;
            // The pedal's worker may have shortened its LEDs (SetActualMechLayout) since the frame was rendered.
            var leds = buffer.GetBuffer();
            // With no current pedal the count is 0, so every entry is removed. For example, a
            // buffer of 8 LEDs for a pedal that now has 6 loses indices 6 and 7 through
            // RemoveRange(6, 2).
            int ledCount = MediatorPedalsMaster.CurrentPedal?.Leds.Count ?? 0;
            if (leds.Count > ledCount)
            {
                leds.RemoveRange(ledCount, leds.Count - ledCount);
            }
            return buffer;
        }

        private void Update()
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            // Nothing is rendered without a found pedal that has LEDs, or while the worker is
            // sending the current buffer.
            if (!MediatorPedalsMaster.pedalFound || pedal == null || !pedal.HasLeds() || currentBuffer.isBeingTransmitted)
            {
                return;
            }

            var color = GetFrameColor(pedal);
            int ledCount = pedal.Leds.Count;
            // An unchanged frame is neither rebuilt nor sent again, which keeps USB traffic to
            // real changes.
            if (pedal == lastPedal && ledCount == lastLedCount && color.Equals(lastColor))
            {
                return;
            }

            // Every LED gets the same colour; there is no per-LED effect in this renderer.
            var leds = new List<SimDeviceLed>(ledCount);
            for (int i = 0; i < ledCount; i++)
            {
                leds.Add(new SimDeviceLed { Color = color });
            }

            // A new buffer object is published instead of editing the old one. A worker that
            // already holds the old reference keeps a complete frame.
            currentBuffer = new LedColorBuffer(leds);
            lastPedal = pedal;
            lastLedCount = ledCount;
            lastColor = color;
            // The cache is updated before the send is requested, so the same frame is not queued
            // twice on later Updates.
            pedal.LEDService.SetAllLedsWithAction();
        }

        /// <summary>
        /// Works out the single colour for this frame from LedMediatorMaster's running flag, its
        /// state and its idle brightness.
        /// </summary>
        private static Color GetFrameColor(SimSportsPedal pedal)
        {
            var master = LedMediatorMaster.Instance;
            // Without a master instance the state counts as None, so only RenderIdleMode can light
            // the LEDs.
            var state = master != null ? master.mediatorStateCurrent : LedMediatorState.None;
            // RenderIdleMode keeps its last value while quitting, so Quitting is checked on its own.
            bool lit = LedMediatorMaster.isRunning && state != LedMediatorState.Quitting &&
                       (LedMediatorMaster.RenderIdleMode || state == LedMediatorState.Game || state == LedMediatorState.Background);
            // An unlit frame is still rendered as black, which turns the LEDs off instead of
            // leaving the last colour showing.
            if (!lit)
            {
                return Color.black;
            }

            var solid = ConverterUtil.ConvertSystemColorToUnityColor(pedal.DefaultSolidColor);
            // The brightness is clamped to 0–1 and scales only RGB. For example, a solid colour of
            // (1, 0.5, 0, 1) at brightness 0.4 becomes (0.4, 0.2, 0, 1), so alpha is kept.
            float brightness = Mathf.Clamp(LedMediatorMaster.IdleModeBrightness, 0f, 1f);
            return new Color(solid.r * brightness, solid.g * brightness, solid.b * brightness, solid.a);
        }
    }
}
