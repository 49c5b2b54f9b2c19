/*
 * Records the motion of assembly components and named cameras over an active SolidWorks motion
 * study and stores it as KeyShotAnimation objects for later output. The caller clears state with
 * reset, supplies the app, scale and cameras, and asks the user through promptForAnimations. It
 * then calls collectAnimations and finally the two output methods. collectAnimations steps the
 * study from time zero to its duration at the study's frame rate. At each step it reads every
 * component's and camera's pose, expresses that pose relative to the one first seen for that
 * object, reorders it into a 16-element matrix and appends it as a millisecond-stamped frame. All
 * results are keyed first by object and then by study name, so one object can carry one animation
 * per study.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.SwCommands;

using SwMotionStudy;

namespace KeyShot11SwAddIn
{
    [ComVisible(false)]
    public class AnimationCollector
    {
        /// <summary>
        /// Component select-ID string, then study name, then that component's animation for that
        /// study.
        /// </summary>
        Dictionary<string, Dictionary<string, KeyShotAnimation>> animationDict;
        /// <summary>
        /// Camera ID, then study name, then that camera's animation; filled the same way as
        /// animationDict.
        /// </summary>
        Dictionary<int, Dictionary<string, KeyShotAnimation>> cameraDict;
        /// <summary>
        /// Per component select-ID, the inverse of the first parent-relative transform sampled; it
        /// stays until reset, so every later frame is measured against that first pose.
        /// </summary>
        Dictionary<string, MathTransform> inverseStaticTransforms;

        /// <summary>
        /// Cameras supplied by the caller; only the values are read here, with Item2 as the name
        /// passed to SetCameraByName.
        /// </summary>
        Dictionary<int, Tuple<Camera, string>> cameraDictionary;
        /// <summary>
        /// Inverse of each camera's pose as read at the start of collection; getCameraTransform
        /// throws for a camera that is missing here.
        /// </summary>
        Dictionary<Camera, MathTransform> camAndInverseDict;
        
        /// <summary>
        /// Applied only to translation values in rearrangeMatrix. For example 0.001 turns a
        /// translation of 250 into 0.25.
        /// </summary>
        float meterScale;
        MotionStudy currentStudy;
        /// <summary>
        /// Defaults to 30 and is replaced by the active study's frame rate before sampling; it also
        /// sets the sampling step.
        /// </summary>
        double fps;
        bool iInterpolate;
        /// <summary>
        /// Passed to each new KeyShotAnimation, so a change affects only animations created
        /// afterward; reset leaves it unchanged.
        /// </summary>
        public bool interpolate
        {
            get {
                return iInterpolate;
            }
            set
            {
                iInterpolate = value;
            }
        }

        double prevTime;

        /// <summary>
        /// Set only when the user answers Yes in promptForAnimations; collectAnimations does
        /// nothing while it is false.
        /// </summary>
        bool outputAnimations;

        public AnimationCollector()
        {
            animationDict = new Dictionary<string, Dictionary<string, KeyShotAnimation>>();
            cameraDict = new Dictionary<int, Dictionary<string, KeyShotAnimation>>();
            inverseStaticTransforms = new Dictionary<string, MathTransform>();
            cameraDictionary = new Dictionary<int, Tuple<Camera, string>>();
            camAndInverseDict = new Dictionary<Camera, MathTransform>();
            meterScale = 1.0f;
            currentStudy = null;
            fps = 30.0;
            interpolate = true;
            prevTime = 0.0;
            outputAnimations = false;
        }

        public void setMeterScale(float meterScale_)
        {
            meterScale = meterScale_;
        }

        ISldWorks swApp;
        public void setApp(ISldWorks app)
        {
            swApp = app;
        }

        /// <summary>
        /// Stores the caller's dictionary itself, and reset calls Clear on it. This must therefore
        /// be called after reset, and the caller's dictionary is emptied by a later reset.
        /// </summary>
        public void setCameraDictionary(Dictionary<int,Tuple<Camera,string>> cd)
        {
            cameraDictionary = cd;
        }

        /// <summary>
        /// Returns a component's pose relative to its parent and to its own first sampled pose, so
        /// the first frame for each component comes out as the identity.
        /// </summary>
        double[] getTransform(Component2 comp)
        {
            MathTransform transform = comp.GetTotalTransform(true);
            var parent = comp.GetParent();
            if (parent != null)
            {
                // Combining with the inverse of the parent's total transform turns the
                // assembly-level pose into one relative to the parent, since children are sampled
                // separately through recursion.
                transform = transform.Multiply(parent.GetTotalTransform(true).Inverse());
            }
            
            var id = comp.GetSelectByIDString();
            // Only the first sample per ID fills the cache, so the baseline is the pose at the
            // first sampled time, which is time zero in collectAnimations.
            if (!inverseStaticTransforms.ContainsKey(id))
            {
                inverseStaticTransforms[id] = transform.Inverse();
            }

            transform = transform.Multiply(inverseStaticTransforms[id]);
            return rearrangeMatrix(transform);
        }

        /// <summary>
        /// Maps the SolidWorks 16-value array, with rotation at 0–8, translation at 9–11, scale at
        /// 12 and the rest at 13–15, onto a 4x4 layout with stride 4.
        /// </summary>
        double[] rearrangeMatrix(MathTransform swMat)
        {
            double[] matrix = swMat.ArrayData;

            //rearrange from SW ordering to keyshot ordering and scale to meter scale
            double[] reordered = new double[16];
            // Each block of three rotation values moves into a block of four. For example c=1, r=2
            // copies index 5 to index 6.
            for (int c = 0; c < 3; c++)
            {
                for (int r = 0; r < 3; r++)
                {
                    int swIdx = c * 3 + r;
                    int kshotIdx = c * 4 + r;
                    reordered[kshotIdx] = matrix[swIdx];
                }
            }

            // Translation x, y and z at 9, 10 and 11 go to 12, 13 and 14, and are the only values
            // scaled by meterScale.
            for (int c = 0; c < 3; c++)
            {
                int swIdx = 9 + c;
                int kshotIdx = 12 + c;
                reordered[kshotIdx] = matrix[swIdx] * meterScale;
            }

            // Values 13, 14 and 15 fill the fourth slot of each rotation block, at 3, 7 and 11.
            for (int c = 0; c < 3; c++)
            {
                int swIdx = 13 + c;
                int kshotIdx = c * 4 + 3;
                reordered[kshotIdx] = matrix[swIdx];
            }
            reordered[15] = matrix[12];
            return reordered;
        }

        /// <summary>
        /// Adds one frame at the study's current time for this component, then recurses into its
        /// children, so a component list of top-level entries still covers every nested component.
        /// </summary>
        void collectComponentAnimations(Component2 comp)
        {
            var id = comp.GetSelectByIDString();
            var mat = getTransform(comp);

            Dictionary<string, KeyShotAnimation> compAnim = null;
            if (!animationDict.ContainsKey(id))
            {
                animationDict[id] = new Dictionary<string, KeyShotAnimation>();
            }
            compAnim = animationDict[id];

            KeyShotAnimation anim = null;
            // Animations are created lazily per study name, so the first sample in a new study
            // starts a fresh animation for that study.
            if (!animationDict[id].ContainsKey(currentStudy.Name))
            {
                compAnim[currentStudy.Name] = new KeyShotAnimation(currentStudy, fps, interpolate);
            }
            anim = compAnim[currentStudy.Name];

            // Frame times are whole milliseconds, truncated. For example 0.0333 s becomes 33.
            int t = (int)(currentStudy.GetTime() * 1000);
            anim.addFrame(t, mat );

            object[] children = (object[])comp.GetChildren();
            if (children != null)
            {
                foreach (Component2 c in children)
                {
                    collectComponentAnimations(c);
                }
            }
        }

        /// <summary>
        /// Same bookkeeping as for components but keyed by camera ID, with no child recursion.
        /// </summary>
        void collectCameraAnimations(Camera cam)
        {
            var id = cam.ID;
            var mat = getCameraTransform(cam);

            Dictionary<string, KeyShotAnimation> cameraAnim = null;
            if (!cameraDict.ContainsKey(id))
            {
                cameraDict[id] = new Dictionary<string, KeyShotAnimation>();
            }
            cameraAnim = cameraDict[id];

            KeyShotAnimation anim = null;
            if (!cameraDict[id].ContainsKey(currentStudy.Name))
            {
                cameraAnim[currentStudy.Name] = new KeyShotAnimation(currentStudy, fps, interpolate);
            }
            anim = cameraAnim[currentStudy.Name];

            int t = (int)(currentStudy.GetTime() * 1000);
            anim.addFrame(t, mat);

        }

        /// <summary>
        /// Builds a SolidWorks transform from the camera's pose, with view, up and their cross
        /// product as the three rotation rows, the position as translation and a scale of 1.
        /// </summary>
        MathTransform CameraPositionToMathTransform(Camera cam)
        {
            var pos = cam.GetPosition();
            var viewVec = cam.GetViewVector();
            var upVec = cam.GetUpVector();
            var posD = pos.ArrayData;
            var viewD = viewVec.ArrayData;
            var upD = upVec.ArrayData;
            var right = new double[3];
            // Cross product of view and up. For example view (0,0,-1) and up (0,1,0) give (1,0,0).
            right[0] = viewD[1] * upD[2] - viewD[2] * upD[1];
            right[1] = viewD[2] * upD[0] - viewD[0] * upD[2];
            right[2] = viewD[0] * upD[1] - viewD[1] * upD[0];
            
            double[] cameraXform = new double[16]
            {
                viewD[0],   viewD[1],   viewD[2],
                upD[0],     upD[1],     upD[2],
                right[0],   right[1],   right[2],
                posD[0],    posD[1],    posD[2],
                1.0,        0.0,        0.0,        0.0
            };

            MathUtility mathUtil = (MathUtility)swApp.GetMathUtility();
            var mt = (MathTransform)mathUtil.CreateTransform(cameraXform);
            return mt;
        }

        double[] getCameraTransform(Camera cam)
        {
            var tf = CameraPositionToMathTransform(cam);
            // The stored initial inverse is applied first, so each camera frame is relative to the
            // pose recorded before sampling began.
            tf = camAndInverseDict[cam].Multiply(tf);
            return rearrangeMatrix(tf);
        }

        /// <summary>
        /// This handler and the ones below only print the reported time for debugging and return a
        /// fixed value.
        /// </summary>
        public int ForceOutputTimeStepChangeNotifyEventHandler(double Time, object ForceNames, object Displacement, object Velocity, object Acceleration, object ForceOrTorque, ref object ForceTorqueValue)
        {
            Debug.Print(String.Format("Event, t={0}", Time));
            return 0;
        }

        public int ForceTimeStepChangeNotifyEventHandler(string Force, double Time, ref double ForceMagnitude)
        {
            Debug.Print(String.Format("ForceTimeStepChangeNotifyEventHandler, t={0}", Time));
            return 0;
        }

        public int MotorOutputTimeStepChangeNotifyEventHandler(double Time, object MotorNames, object Position, object Velocity, object Acceleration, object ForceOrTorque, ref object MotorValue)
        {
            Debug.Print(String.Format("MotorOutputTimeStepChangeNotifyEventHandler, t={0}", Time));
            return 0;
        }

        public int MotorTimeStepChangeNotifyEventHandler(string Motor, double Time, ref double MotorSpeed)
        {
            Debug.Print(String.Format("MotorTimeStepChangeNotifyEventHandler, t={0}", Time));
            return 0;
        }

        /// <summary>
        /// This handler returns 1 while the others return 0.
        /// </summary>
        public int OutputTimeStepChangeNotifyEventHandler(double Time)
        {
            Debug.Print(String.Format("OutputTimeStepChangeNotifyEventHandler, t={0}", Time));
            return 1;
        }
        public int PartCollideNotifyEventHandler(double Time, object Component1, object Component2, object Vector1, object Vector2, object SurfaceNormal1, object SurfaceNormal2)
        {
            Debug.Print(String.Format("PartCollideNotifyEventHandler, t={0}", Time));
            return 0;
        }

        public int SpecialMotionEventNotifyEventHandler(double Time, int EventType)
        {
            Debug.Print(String.Format("SpecialMotionEventNotifyEventHandler, t={0}", Time));
            return 0;
        }

        public int StartCalculateNotifyEventHandler(double Time)
        {
            Debug.Print(String.Format("StartCalculateNotifyEventHandler, t={0}", Time));
            return 0;
        }

        public int StopCalculateNotifyEventHandler(double Time)
        {
            Debug.Print(String.Format("StopCalculateNotifyEventHandler, t={0}", Time));
            return 0;
        }

        /// <summary>
        /// interpolate and swApp are left unchanged.
        /// </summary>
        public void reset()
        {
            //clear the dictionaries and data between successive exports, otherwise data is duplicated or stale
            animationDict.Clear();
            cameraDict.Clear();
            inverseStaticTransforms.Clear();
            camAndInverseDict.Clear();
            cameraDictionary.Clear();

            //Reset to defaults
            meterScale = 1.0f;
            currentStudy = null;
            fps = 30.0;
            prevTime = 0.0;
            outputAnimations = false;
        }   
        /// <summary>
        /// Returns false only when the user cancels; no motion study manager, or answering No,
        /// still returns true. Each non-null study becomes currentStudy in turn, and every active
        /// study gets its own Yes/No/Cancel prompt.
        /// </summary>
        public bool promptForAnimations(ModelDoc2 doc)
        {
            var docExtension = (ModelDocExtension)doc.Extension;
            var manager = (MotionStudyManager)docExtension.GetMotionStudyManager();
            if (manager == null)
                return true;

            int count = manager.GetMotionStudyCount();
            String[] msNames = (String[])manager.GetMotionStudyNames();
            if (count > 0 && msNames != null)
            {
                for (int i = 0; i < count; i++)
                {
                    var study = (MotionStudy)manager.GetMotionStudy(msNames[i]);
                    if (study != null)
                    {
                        currentStudy = study;
                        if (study.IsActive)
                        {
                            String s = "Output animations from Motion Study \"" + msNames[i] + "\"?\n\nOld Motion Study animations will remain in the scene. For best result when updating animations, delete the Motion Study animation folder in the scene prior to sending to KeyShot.";
                            DialogResult dialogResult = MessageBox.Show(s, "KeyShot Add-in", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                            if (dialogResult == DialogResult.Cancel)
                                return false;
                            // No leaves outputAnimations as it was, so a Yes to an earlier study
                            // still counts.
                            if (dialogResult == DialogResult.Yes)
                                outputAnimations = true;
                        }
                    }

                }
            }
            return true;
        }

        public void collectAnimations(ModelDoc2 doc)
        {
            if (!outputAnimations)
                return;
            var docExtension = (ModelDocExtension)doc.Extension;

            object[] comps = null;

            // Only assemblies supply components. For a part, comps stays null and only cameras are
            // sampled.
            if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                AssemblyDoc asyDoc = (AssemblyDoc)doc;
                // Only top-level components are listed here; collectComponentAnimations reaches
                // the nested ones through GetChildren.
                comps = asyDoc.GetComponents(true);
            }

            var manager = (MotionStudyManager)docExtension.GetMotionStudyManager();
            if (manager == null)
                return;


            int count = manager.GetMotionStudyCount();
            String[] msNames = (String[])manager.GetMotionStudyNames();
            if (count > 0 && msNames != null)
            {
                for (int i = 0; i < count; i++)
                {
                    var study = (MotionStudy)manager.GetMotionStudy(msNames[i]);
                    if (study != null)
                    {

                        currentStudy = study;
                        if (study.IsActive)
                        {
                            IModelView view = doc.ActiveView;
                            prevTime = study.GetTime();
                            MotionStudyProperties props = study.GetProperties(study.StudyType);
                            fps = props.GetFrameRate();
                            study.SetTime(0.0);
                            // Each named camera is made the view's camera before its starting pose
                            // is inverted and stored. Add throws for a camera already present,
                            // which reset prevents between runs.
                            foreach (Tuple<Camera,String> entry in cameraDictionary.Values)
                            {

                                var cam = entry.Item1;
                                view.SetCameraByName(entry.Item2);
                                var mt = CameraPositionToMathTransform(cam);
                                camAndInverseDict.Add(cam, mt.Inverse());

                            }

                            // Samples run from 0 while t is below the duration. For example 30 fps
                            // over 2 s gives steps of 1/30 and about 60 frames; a zero duration
                            // gives none.
                            var t_step = 1.0 / fps;
                            var duration = study.GetDuration();
                            double t = 0.0;
                            while (t < study.GetDuration())
                            {
                                // Progress is the fraction of the duration already covered, from 0
                                // toward 1.
                                SceneApiWrapper.setProgress(String.Format("Collecting animations ({0})", study.Name), (float)(t / duration));
                                study.SetTime(t);
                                if (comps != null)
                                {
                                    foreach (Component2 comp in comps)
                                    {
                                        collectComponentAnimations(comp);
                                    }
                                }
                                if (cameraDictionary.Count > 0)
                                {
                                    foreach (Tuple<Camera,String> t1 in cameraDictionary.Values )
                                    {
                                        collectCameraAnimations(t1.Item1);
                                    }
                                }
                                t += t_step;
                            }
                            // Returns the study to its start and stops it once sampling ends.
                            study.SetTime(0.0);
                            study.Stop();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Outputs every study's animation recorded for this component, with false; a component
        /// with no frames outputs nothing.
        /// </summary>
        public void outputAnimationsForComp(Component2 comp)
        {
            var id = comp.GetSelectByIDString();
            if (animationDict.ContainsKey(id))
            {
                foreach (var dict in animationDict[id])
                {
                    KeyShotAnimation anim = dict.Value;
                    anim.output(false);
                }
            }
        }

        /// <summary>
        /// Camera animations are output with true, unlike components.
        /// </summary>
        public void outputAnimationsForCamera(Camera cam)
        {
            var id = cam.ID;
            if (cameraDict.ContainsKey(id))
            {
                foreach (var dict in cameraDict[id])
                {
                    KeyShotAnimation anim = dict.Value;
                    anim.output(true);
                }
            }
        }
    }
}
