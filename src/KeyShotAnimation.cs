/*
 * Collects a sequence of 16-value transform matrices from a motion study and replays them to
 * SceneApiWrapper as one animation. The constructor sets a label from the study type, the duration
 * and a capacity estimate. addFrame is then called repeatedly and records whether any frame
 * differs from the one before it. output emits the animation only if such movement was seen.
 */
using System;
using System.Collections.Generic;

namespace KeyShot11SwAddIn
{
    internal class KeyShotAnimation
    {
        /// <summary>
        /// These values are compared against motionStudy.StudyType, so they must match the integer
        /// codes it returns.
        /// </summary>
        private enum MotionStudyType
        {
            AssemblyMotion = 1,
            PhysicalSimulation = 2,
            Unsupported = 3,
            CosmosMotion = 4,
            CosmosSimulation = 8,
            CosmosAnalysis = 16
        }

        private string name;
        private string folder;
        private float startTime;
        private float duration;
        private bool interpolate;

        private List<Tuple<int, double[]>> frames;
        private bool frameDifference;

        public KeyShotAnimation(SwMotionStudy.MotionStudy motionStudy, double fps, bool interpolate)
        {
            folder = motionStudy.Name;
            // For Unsupported and unknown study types, name stays null and is later passed to
            // beginAnimation as is.
            switch (motionStudy.StudyType)
            {
                case (int)MotionStudyType.AssemblyMotion:
                    name = "Assembly motion study";
                    break;
                case (int)MotionStudyType.PhysicalSimulation:
                    name = "Physical motion study";
                    break;
                case (int)MotionStudyType.CosmosMotion:
                case (int)MotionStudyType.CosmosSimulation:
                case (int)MotionStudyType.CosmosAnalysis:
                    name = "Cosmos motion study";
                    break;
                case (int)MotionStudyType.Unsupported:
                default:
                    break;
            }

            startTime = 0;
            duration = (float)motionStudy.GetDuration();

            double frameTime = 1.0 / fps;
            // This is only a capacity hint. For example, a duration of 2.5 s at 24 fps gives a
            // frameTime of about 0.04167, and 2.5 / 0.04167 = 60 frames.
            int estimateFrames = (int)Math.Ceiling(duration / frameTime);
            frames = new List<Tuple<int, double[]>>(estimateFrames);
            frameDifference = false;

            this.interpolate = interpolate;
        }

        public void addFrame(int time, double[] mat)
        {
            // Each new matrix is compared with the last one only until a difference over 0.0001 is
            // found; after that the check is skipped. Both arrays need at least 16 elements.
            if (!frameDifference && frames.Count > 0)
            {
                var prevMat = frames[frames.Count - 1].Item2;
                for (int i = 0; i < 16; i++)
                {
                    if (Math.Abs(prevMat[i] - mat[i]) > 0.0001)
                    {
                        frameDifference = true;
                        break;
                    }
                }
            }

            frames.Add(new Tuple<int, double[]>(time, mat));
        }

        public void output(bool cameraAnimation)
        {
            // With zero or one frame, or only matrices within tolerance of each other, nothing is
            // emitted.
            if (!frameDifference)
                return;

            SceneApiWrapper.beginAnimation(name, startTime, duration, interpolate);
            foreach (var frame in frames)
            {
                SceneApiWrapper.addFrame(frame.Item1, frame.Item2);
            }
            SceneApiWrapper.setFolder(folder);
            // When cameraAnimation is true, endAnimation is not called, so the animation stays
            // open after output returns.
            if (!cameraAnimation)
                SceneApiWrapper.endAnimation();
        }
    }
}
