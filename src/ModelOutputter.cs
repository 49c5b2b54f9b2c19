/*
 * Streams the active SOLIDWORKS document into a scene through SceneApiWrapper, either as a live
 * connection or as a written file. outputDoc drives the run: it gathers the selection and cameras,
 * opens the target, then walks the component tree twice with OutputComponent. The first walk, with
 * outputDefinitions true, emits mesh definitions once per part file and configuration and records
 * their instance ids in instanceMap. The second walk emits groups, transforms, instances and
 * animations. Render materials are loaded per component into the face, feature, body, component
 * and document maps, then resolved per face into material ids, while UpdateData keeps static
 * snapshots between runs so that unchanged components can be skipped when updating.
 */
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace KeyShot11SwAddIn
{
    /// <summary>
    /// Holds the per-run state that the output methods share, so one instance can run outputDoc
    /// repeatedly.
    /// </summary>
    public class ModelOutputter
    {
        ISldWorks iSwApp = null;
        /// <summary>
        /// Counter that hands out material ids. OutputMaterial takes the current value and
        /// increments it, so ids run 0, 1, 2 in output order; only the constructor sets it to 0.
        /// </summary>
        int materialId = 0;
        /// <summary>
        /// Document units per meter, set by outputDoc from GetMeterScale and applied to vertex
        /// positions, translations and camera positions.
        /// </summary>
        float meterScale;
        /// <summary>
        /// Progress passed to setProgress. It grows by each part component's share during a run and
        /// is reset to 0 at the start of outputDoc.
        /// </summary>
        float totalProgress;
        /// <summary>
        /// Select-by-ID strings of the components that are selected when outputDoc starts. A
        /// component listed here, or any component below one, counts as selected.
        /// </summary>
        HashSet<String> selectedObjects;
        List<String> cameraNames;
        /// <summary>
        /// Set by probeKeyShot. When it is false, every visited component is output because there
        /// is no existing model to update.
        /// </summary>
        bool hadModel = false;
        int keyShotVersion;
        /// <summary>
        /// True during the first tree walk, which emits mesh definitions and records their instance
        /// ids. False during the second walk, which emits groups, transforms and instances. Most
        /// output methods branch on it.
        /// </summary>
        bool outputDefinitions;
        /// <summary>
        /// SetRenderMatMaps fills these five maps. The component and document maps last for a whole
        /// run; the face, feature and body maps are cleared after each component.
        /// </summary>
        Dictionary<string, RenderMaterial> asmCompMats;
        Dictionary<Face2, RenderMaterial> faceMats;
        Dictionary<int, RenderMaterial> featMats;
        Dictionary<string, RenderMaterial> bodyMats;
        Dictionary<string, RenderMaterial> modelDocMats;
        /// <summary>
        /// Maps a part file name, then a referenced configuration, to the meshes emitted for it in
        /// the first pass. Later components with the same file and configuration reuse those meshes
        /// as instances.
        /// </summary>
        Dictionary<string, Dictionary<string, SwConfiguratedPart>> instanceMap;

        /// <summary>
        /// Registry path that ReadRegistry reads, under the current-user hive.
        /// </summary>
        public string keyname { set; get; }
        public bool ResolveLightWeights { set; get; }
        public bool SeparateMaterials { set; get; }
        public bool IncludeNurbs { set; get; }
        public bool Export { set; get; }
        public bool Update { set; get; }
        /// <summary>
        /// Up-axis value passed to openFile and connect. It is 1 when the registry holds no value.
        /// </summary>
        public int Upaxis { set; get; }
        public AnimationCollector AnimationCollector { get; private set; }

        /// <summary>
        /// Immutable result of GetMaterialInfo: color channels from 0 to 255, the material name,
        /// and the texture and bump file paths.
        /// </summary>
        class MaterialInfo
        {
            public int R { get; private set; }
            public int G { get; private set; }
            public int B { get; private set; }
            public string Name { get; private set; }
            public string Texture { get; private set; }
            public string Bump { get; private set; }
            public MaterialInfo(int r, int g, int b, string name, string texture, string bump)
            {
                this.R = r;
                this.G = g;
                this.B = b;
                this.Name = name;
                this.Texture = texture;
                this.Bump = bump;
            }
        }
        /// <summary>
        /// keyShotVersion_ selects the registry key. It also sets the version range passed to
        /// probeKeyShot and connect, one below to one above. ReadRegistry runs last because it
        /// writes AnimationCollector.interpolate, which needs the collector to exist.
        /// </summary>
        public ModelOutputter(ISldWorks app, int keyShotVersion_)
        {
            this.keyShotVersion = keyShotVersion_;
            this.outputDefinitions = true;
            this.iSwApp = app;
            AnimationCollector = new AnimationCollector();
            this.AnimationCollector.setApp(app);
            this.meterScale = 1;
            this.materialId = 0;
            this.totalProgress = 0.0f;
            this.asmCompMats = new Dictionary<string, RenderMaterial>();
            this.faceMats = new Dictionary<Face2, RenderMaterial>();
            this.featMats = new Dictionary<int, RenderMaterial>();
            this.bodyMats = new Dictionary<string, RenderMaterial>();
            this.modelDocMats = new Dictionary<string, RenderMaterial>();
            this.Export = false;
            this.selectedObjects = new HashSet<string>();
            this.instanceMap = new Dictionary<string, Dictionary<string, SwConfiguratedPart>>();
            ReadRegistry();
        }
        /// <summary>
        /// Loads saved options. CreateSubKey opens the key or creates it empty, so a first run gets
        /// the defaults: separate materials off, NURBS on, up axis 1, interpolation on, lightweight
        /// resolving off.
        /// </summary>
        private void ReadRegistry()
        {
            // The version number is part of the path, so each version keeps its own settings.
            keyname = "SOFTWARE\\Telbelix\\KeyShot " + keyShotVersion + "\\Plugins\\SOLIDWORKS";
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(keyname);
            if (regKey.GetValue("SeparateMaterials") != null)
                SeparateMaterials = Convert.ToBoolean(regKey.GetValue("SeparateMaterials"));
            else
                SeparateMaterials = false;
            if (regKey.GetValue("IncludeNurbs") != null)
                IncludeNurbs = Convert.ToBoolean(regKey.GetValue("IncludeNurbs"));
            else
                IncludeNurbs = true;
            if (regKey.GetValue("Upaxis") != null)
                this.Upaxis = Convert.ToInt16(regKey.GetValue("Upaxis"));
            else
                this.Upaxis = 1;
            if (regKey.GetValue("interpolate") != null)
                AnimationCollector.interpolate = Convert.ToBoolean(regKey.GetValue("interpolate"));
            else
                AnimationCollector.interpolate = true;
            if (regKey.GetValue("ResolveLightWeights") != null)
                ResolveLightWeights = Convert.ToBoolean(regKey.GetValue("ResolveLightWeights"));
            else
                ResolveLightWeights = false;
            regKey.Close();
        }
        /// <summary>
        /// Indexes render materials by what they are applied to. Each entity from GetEntities is
        /// tested against the face, body, feature, component and document types. It is stored under
        /// the face itself, the body name, the feature id, the select-by-ID string or the file
        /// path. When two materials target the same key, the later one in renderMats wins because
        /// the indexer overwrites.
        /// </summary>
        private void SetRenderMatMaps(Object[] renderMats)
        {
            // A null array, a null entry or a material with no entities adds nothing.
            if (renderMats == null)
                return;
            foreach (RenderMaterial renderMat in renderMats)
            {
                if (renderMat == null)
                {
                    continue;
                }
                Object[] objects = renderMat.GetEntities() as Object[];
                if (objects != null)
                {
                    foreach (Object obj in objects)
                    {
                        Face2 face = obj as Face2;
                        if (face != null)
                        {
                            faceMats[face] = renderMat;
                        }
                        Body2 body = obj as Body2;
                        if (body != null)
                        {
                            string bodyName = body.Name;
                            bodyMats[bodyName] = renderMat;
                        }
                        Feature feat = obj as Feature;
                        if (feat != null)
                        {
                            int featId = feat.GetID();
                            featMats[featId] = renderMat;
                        }
                        Component2 asmComp = obj as Component2;
                        if (asmComp != null)
                        {
                            string selectId = asmComp.GetSelectByIDString();
                            asmCompMats[selectId] = renderMat;
                        }
                        ModelDoc2 modelDoc = obj as ModelDoc2;
                        if (modelDoc != null)
                        {
                            string pathName = modelDoc.GetPathName();
                            modelDocMats[pathName] = renderMat;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers one material with the scene and returns its id. Colors are converted from
        /// 0–255 to 0–1, so a red of 64 becomes 64 / 255 ≈ 0.251.
        /// </summary>
        private int OutputMaterial(RenderMaterial mat, string compName)
        {
            MaterialInfo matInfo = GetMaterialInfo(mat, compName, SeparateMaterials);
            // Post-increment: the first call after construction returns 0 and leaves the counter
            // at 1.
            int currentMatId = materialId++;
            SceneApiWrapper.setGeneric(currentMatId, matInfo.Name, matInfo.Texture, true, matInfo.Bump, matInfo.R / 255.0f, matInfo.G / 255.0f, matInfo.B / 255.0f);
            return currentMatId;
        }

        /// <summary>
        /// Builds the scene name and color of a material. A null material gives mid gray named
        /// "color:128:128:128". Otherwise, swColor 0x00FF8040 gives r=64, g=128, b=255, and
        /// FileName C:\mats\red plastic.p2m gives "red plastic:64:128:255". With iSeparateMaterials
        /// and compName Part1, the name becomes "Part1:red plastic:64:128:255". Because the name
        /// carries the color and the texture file, UpdateData can compare materials by name.
        /// </summary>
        private MaterialInfo GetMaterialInfo(RenderMaterial mat, string compName, bool iSeparateMaterials)
        {
            // Default gray is packed as 0xRRGGBB and unpacked at once, so r, g and b are each 128.
            int color = 128 << 16 | 128 << 8 | 128;
            int b = (color & 0xff), g = ((color & 0xff00) >> 8), r = ((color & 0xff0000) >> 16);
            
            string name = "color";
            string texture = "";
            string bump = "";
            if (mat != null)
            {
                int swColor = 0;
                // ColorForm 1 or 2 reads SecondaryColor; 3 and any other value read TertiaryColor.
                switch (mat.ColorForm)
                {
                    case 1:
                    case 2:
                        swColor = mat.SecondaryColor;
                        break;
                    case 3:
                        swColor = mat.TertiaryColor;
                        break;
                    default:
                        swColor = mat.TertiaryColor;
                        break;
                }

                // Red comes from the low byte and blue from the third byte.
                r = (swColor & 0xff);
                g = (swColor & 0xff00) >> 8;
                b = (swColor & 0xff0000) >> 16;
                // we cannot use DisplayName as-is due to illegal characters in weave material names.
                name = mat.FileName;
                // Keeps the file name between the last backslash and the last dot. A path with no
                // backslash starts at index 0, since -1 + 1 is 0.
                int slashOffset = name.LastIndexOf('\\') + 1;
                int dotOffset = name.LastIndexOf('.');
                int length = dotOffset - slashOffset;
                name = name.Substring(slashOffset, length);
                texture = mat.TextureFilename;
                bump = mat.BumpTextureFilename;
            }
            name += String.Format(":{0}:{1}:{2}", r, g, b);
            if (iSeparateMaterials)
                name = compName + ":" + name;

            // A texture adds its file name to the material name, for example " (wood.jpg)", so the
            // same material with another texture gets a different name.
            if (texture.Length > 0)
            {
                int slashOffset = texture.LastIndexOf('\\') + 1;
                int length = texture.Length - slashOffset;
                string textureFile = texture.Substring(slashOffset, length);
                name = name + " (" + textureFile + ")";
                // When the texture path does not exist, the same file name is tried in the
                // application's current working directory. If that file is missing too, the stored
                // path is kept.
                if (!System.IO.File.Exists(texture))
                {
                    string currentWorkingDir = iSwApp.GetCurrentWorkingDirectory();
                    texture = currentWorkingDir + textureFile;
                    if (!System.IO.File.Exists(texture))
                        texture = mat.TextureFilename;
                }
            }
            return new MaterialInfo(r, g, b, name, texture, bump);
        }

        /// <summary>
        /// Adds the face's trimmed surface as a NURBS object alongside its triangles. The returned
        /// instance id goes onto ksBody, so the second pass instances the NURBS together with the
        /// mesh. Nothing is written when IncludeNurbs is off or the face has no trim curves.
        /// </summary>
        private void OutputNURBS(Face2 face, string bodyName, int matId, float meterRatio, KsBody ksBody)
        {
            if (!IncludeNurbs)
                return;
            int trimCurveLength = face.IGetTrimCurveSize2(1, 1);
            if (trimCurveLength == 0)
                return;
            double[] trimCurveArray = face.GetTrimCurves2(true, true) as double[];
            NurbsObject nurbs = new NurbsObject(trimCurveArray, meterScale, outputDefinitions);
            int instanceId = nurbs.output(bodyName, matId);
            ksBody.instanceIds.Add(instanceId);
        }

        /// <summary>
        /// Appends one face's tessellation to the open triangle object. Vertices are not shared:
        /// each triangle adds three new vertices and indexes them as triangleOffset + 3t, +1 and
        /// +2. triangleOffset carries the number of vertices already written into this object, so a
        /// face of 10 triangles moves it from 0 to 30 for the next face.
        /// </summary>
        private void OutputFace(Face2 face, ref int triangleOffset, float meterRatio)
        {
            int triangleCount = face.GetTessTriangleCount();
            if (triangleCount == 0)
                return;
            float[] triArray = face.GetTessTriangles(true) as float[];
            float[] normsArray = face.GetTessNorms() as float[];
            double[] texturesArray = face.GetTessTextures() as double[];
            // A null triangle array writes nothing and leaves the offset unchanged.
            if (triArray != null && triangleCount > 0)
            {
                for (int t = 0; t < triangleCount; t++)
                {
                    // For triangle t = 2, the reads start at position 18, normal 18 and UV 12, and
                    // its indices are triangleOffset + 6, 7 and 8.
                    int triArrayOffset = t * 9; // (3 verts with 3 components each)
                    int normsArrayOffset = t * 9; // 3 vertex normals with 3 components each
                    int uvArrayOffset = t * 6; // (3 verts with 2 components each)
                    int ksTriOffset = t * 3; // KeyShot has its own global vertex index, per triangle

                    // Positions are scaled into document units by meterRatio; normals and UVs are
                    // not scaled.
                    SceneApiWrapper.addVertex(triArray[triArrayOffset++] * meterRatio, triArray[triArrayOffset++] * meterRatio, triArray[triArrayOffset++] * meterRatio);
                    SceneApiWrapper.addVertex(triArray[triArrayOffset++] * meterRatio, triArray[triArrayOffset++] * meterRatio, triArray[triArrayOffset++] * meterRatio);
                    SceneApiWrapper.addVertex(triArray[triArrayOffset++] * meterRatio, triArray[triArrayOffset++] * meterRatio, triArray[triArrayOffset++] * meterRatio);
                    // Normals and UVs are optional, and a null array simply omits them.
                    if (normsArray != null)
                    {
                        SceneApiWrapper.addNormal(normsArray[normsArrayOffset++], normsArray[normsArrayOffset++], normsArray[normsArrayOffset++]);
                        SceneApiWrapper.addNormal(normsArray[normsArrayOffset++], normsArray[normsArrayOffset++], normsArray[normsArrayOffset++]);
                        SceneApiWrapper.addNormal(normsArray[normsArrayOffset++], normsArray[normsArrayOffset++], normsArray[normsArrayOffset++]);
                    }
                    if (texturesArray != null)
                    {
                        SceneApiWrapper.addUV((float)texturesArray[uvArrayOffset++], (float)texturesArray[uvArrayOffset++]);
                        SceneApiWrapper.addUV((float)texturesArray[uvArrayOffset++], (float)texturesArray[uvArrayOffset++]);
                        SceneApiWrapper.addUV((float)texturesArray[uvArrayOffset++], (float)texturesArray[uvArrayOffset++]);
                    }
                    // C# evaluates arguments left to right, so the three ksTriOffset++ calls yield
                    // three consecutive indices.
                    SceneApiWrapper.addTriangle(triangleOffset + ksTriOffset++, triangleOffset + ksTriOffset++, triangleOffset + ksTriOffset++);
                }
                triangleOffset += triangleCount * 3;
            }
        }

        /// <summary>
        /// Writes one triangle object that holds all the given faces with one material, then writes
        /// NURBS for the same faces. In the second pass the object sits in its own group flagged
        /// 0x00010400, which is luxGROUP_BODY | luxGROUP_REMOVE_UNUSED_OBJECTS. In the first pass
        /// no group is opened. The mesh instance id goes into ksBody before any NURBS ids.
        /// </summary>
        private void OutputKsBody(int matId, List<Face2> faces, string bodyName, float meterRatio, KsBody ksBody)
        {
            if (!outputDefinitions)
            {
                SceneApiWrapper.beginGroup(bodyName);
                SceneApiWrapper.setFlags(0x00010400);
            }
            SceneApiWrapper.beginTriangleObject(bodyName);
            // Vertex indexing restarts at 0 for each triangle object.
            int triangleOffset = 0;
            foreach (Face2 face in faces)
            {
                OutputFace(face, ref triangleOffset, meterRatio);
            }
            int instanceId = 0;
            // The material is set before the object closes, so it applies to the whole object.
            SceneApiWrapper.setMaterial(matId);
            // The second argument is !outputDefinitions, so it differs between the two passes; the
            // instance id comes back through ref.
            SceneApiWrapper.endTriangleObject(ref instanceId, !outputDefinitions);
            ksBody.instanceIds.Add(instanceId);
            foreach (Face2 face in faces)
            {
                OutputNURBS(face, bodyName, matId, meterRatio, ksBody);
            }

            if (!outputDefinitions)
            {
                SceneApiWrapper.endGroup();
            }
        }

        /// <summary>
        /// Second-pass counterpart of OutputKsBody for a part whose meshes were written in the
        /// first pass. It writes a body group with the same flags, holding one instance object per
        /// recorded id (mesh and NURBS), each with matId. In the first pass it writes nothing.
        /// </summary>
        private void OutputKsBodyInstance(int matId, KsBody ksBody, string bodyName)
        {
            if (!outputDefinitions)
            {
                SceneApiWrapper.beginGroup(bodyName);
                SceneApiWrapper.setFlags(0x00010400);
                foreach (int id in ksBody.instanceIds)
                {
                    SceneApiWrapper.beginInstanceObject(bodyName);
                    SceneApiWrapper.setInstanceId(id);
                    SceneApiWrapper.setMaterial(matId);
                    SceneApiWrapper.endInstanceObject();
                }
                SceneApiWrapper.endGroup();
            }
        }

        /// <summary>
        /// Emits one visible body. Faces are grouped by their resolved material, and each material
        /// gets a new material id and its own triangle object, so a body with three face materials
        /// becomes three objects. Faces that resolve to no material share one object with the
        /// default gray material. In the second pass everything is wrapped in a group flagged
        /// 0x00008000, luxGROUP_REMOVE_UNUSED_GROUPS.
        /// </summary>
        private void OutputBody(Body2 body, string compName, RenderMaterial asmMat, RenderMaterial modelDocMat, float meterRatio, SwConfiguratedPart swCompBodies)
        {
            if (!body.Visible)
                return;
            // Objects are named after the component, not the body, with "Body" as the fallback.
            String bodyName = compName;
            if (String.IsNullOrEmpty(bodyName))
                bodyName = "Body";
            // bodyMats is keyed by body name, so a miss leaves bodyMat null.
            bodyMats.TryGetValue(body.Name, out RenderMaterial bodyMat);
            if (!outputDefinitions)
            {
                SceneApiWrapper.beginGroup(bodyName);
                SceneApiWrapper.setFlags(0x00008000);
            }
            Object[] faces = body.GetFaces() as Object[];
            if (faces != null)
            {
                // RenderMaterial keys use the dictionary's default equality, so two faces share a
                // list when they resolve to the same material object.
                Dictionary<RenderMaterial, List<Face2>> faceListMap = new Dictionary<RenderMaterial, List<Face2>>();
                List<Face2> noMatFaceList = new List<Face2>();
                // Find and collect all faces with the same material.
                foreach (Face2 face in faces)
                {
                    RenderMaterial matToUse = GetFaceMaterial(asmMat, faceMats, face, featMats, bodyMat, modelDocMat);
                    if (matToUse != null)
                    {
                        if (!faceListMap.ContainsKey(matToUse))
                        {
                            faceListMap[matToUse] = new List<Face2>();
                        }
                        faceListMap[matToUse].Add(face);
                    }
                    else
                    {
                        noMatFaceList.Add(face);
                    }
                }

                SwBody swBody = new SwBody();
                // For every material, create a separate body that has only faces with that material.
                foreach (KeyValuePair<RenderMaterial, List<Face2>> kv in faceListMap)
                {
                    // Each entry gets a new material id, so the ids are unique keys in ksBodies.
                    int ksMatId = OutputMaterial(kv.Key, bodyName);
                    KsBody ksBody = new KsBody();
                    OutputKsBody(ksMatId, kv.Value, bodyName, meterRatio, ksBody);
                    swBody.ksBodies[ksMatId] = ksBody;
                }
                // Create a separate body for faces without unique material
                if (noMatFaceList.Count > 0)
                {
                    int ksMatId = OutputMaterial(null, bodyName);
                    KsBody ksBody = new KsBody();
                    OutputKsBody(ksMatId, noMatFaceList, bodyName, meterRatio, ksBody);
                    swBody.ksBodies[ksMatId] = ksBody;
                }
                // Only the first pass records bodies for later instancing; the second pass writes
                // its output directly.
                if (outputDefinitions)
                    swCompBodies.swBodies.Add(swBody);
            }
            if (!outputDefinitions)
            {
                SceneApiWrapper.endGroup();
            }
        }

        /// <summary>
        /// Get the render material for single face
        /// Material lookup priority:
        /// assembly component material
        /// face material
        /// feature material
        /// body material
        /// model document material
        /// </summary>
        private RenderMaterial GetFaceMaterial(RenderMaterial asmMat, Dictionary<Face2, RenderMaterial> faceMats, Face2 face, Dictionary<int, RenderMaterial> featMats, RenderMaterial bodyMat, RenderMaterial modelDocMat)
        {
            if (asmMat != null)
                return asmMat;
            RenderMaterial matToUse;
            if (faceMats.TryGetValue(face, out matToUse))
                return matToUse;
            // Feature materials are keyed by feature id, so the face's owning feature is looked up
            // first. A face without a feature skips this step.
            Feature feature = face.GetFeature() as Feature;
            if (feature != null)
            {
                int featId = feature.GetID();
                RenderMaterial featMat;
                if (featMats.TryGetValue(featId, out featMat))
                    return featMat;
            }
            if (bodyMat != null)
                return bodyMat;
            // modelDocMat may be null, which sends the face to the default material.
            return modelDocMat;
        }

        /// <summary>
        /// Emits every body of the component, of all body types, and records them in swCompBodies.
        /// </summary>
        private void OutputBodies(Component2 comp, string compName, RenderMaterial asmMat, RenderMaterial modelDocMat, float meterRatio, SwConfiguratedPart swCompBodies)
        {
            Object vBodies;

            Object[] bodies = comp.GetBodies3((int)swBodyType_e.swAllBodies, out vBodies) as Object[];
            if (bodies != null)
            {
                foreach (Body2 body in bodies)
                {
                    OutputBody(body, compName, asmMat, modelDocMat, meterRatio, swCompBodies);
                }
            }
        }

        /// <summary>
        /// Splits the component's progress share evenly: 0.8 over 4 children gives each 0.2, which
        /// is divided again at the next level. Children inherit asmMat and the selected state.
        /// </summary>
        private void OutputChildren(Component2 comp, RenderMaterial asmMat, float progress, bool parentSelected)
        {
            Object[] children = comp.GetChildren() as Object[];
            if (children != null)
            {
                float childProgress = progress / children.Length;
                foreach (Component2 child in children)
                {
                    OutputComponent(child, asmMat, childProgress, parentSelected);
                }
            }
        }

        /// <summary>
        /// Writes the component's transform relative to its parent group. Multiplying by the
        /// inverse of the parent's total transform removes the parent's placement. A component
        /// without a parent keeps its total transform. The source array holds 9 rotation values,
        /// then 3 translation values, then more values, which are laid into a 16-element matrix.
        /// </summary>
        private void OutputTransform(Component2 comp, float meterScale)
        {
            MathTransform transform = comp.GetTotalTransform(true);
            if (transform == null)
                return;
            Component2 parentComp = comp.GetParent();
            if (parentComp != null)
            {
                transform = transform.Multiply(parentComp.GetTotalTransform(true).Inverse());
            }
            double[] rotMat = transform.ArrayData as double[];
            double[] rm = new double[16];
            // first copy rotation and scale elements. These are the same, except that KeyShot has row/column in the opposite order
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    // The rotation element at row 1, column 2 moves from index 5 to index 6.
                    int from = row * 3 + col;
                    int to = row * 4 + col;
                    rm[to] = rotMat[from];
                }
            }
            // translation (third row, stored first)
            for (int row = 0; row < 3; row++)
            {
                // Translation indices 9–11 move to 12–14 and are scaled into document units, so
                // 0.05 with millimeters becomes 50.
                int from = 9 + row;
                int to = 12 + row;
                rm[to] = rotMat[from] * meterScale;
            }
            // scalings (third row of rotmat, fourth column of rm)
            for (int col = 0; col < 3; col++)
            {
                // Indices 13–15 move to 3, 7 and 11, the last column of each row.
                int from = 13 + col;
                int to = col * 4 + 3;
                rm[to] = rotMat[from];
            }
            // last element is a scaling and should not be meter-ratiofied
            rm[15] = rotMat[12];
            SceneApiWrapper.transform(rm);
        }

        /// <summary>
        /// Visits one component in the current pass, then its children. A hidden or suppressed
        /// component is skipped along with its whole subtree. The component is output when
        /// exporting, when there is no existing model, when it is selected or when UpdateData
        /// reports a change. In the second pass all of its output is nested in a group that carries
        /// its transform and animation.
        /// </summary>
        private void OutputComponent(Component2 comp, RenderMaterial asmMat, float progress, bool parentSelected)
        {
            if (comp.Visible == 0)
                return;
            swComponentSuppressionState_e suppressionState = (swComponentSuppressionState_e)comp.GetSuppression();
            if (suppressionState == swComponentSuppressionState_e.swComponentSuppressed)
                return;
            string compName = comp.Name2;
            if (String.IsNullOrEmpty(compName))
                compName = "Component";
            string selectByIdString = comp.GetSelectByIDString();
            ModelDoc2 componentDoc = comp.GetModelDoc2() as ModelDoc2;
            string configName = comp.ReferencedConfiguration;

            float meterRatio = 1;
            RenderMaterial modelDocMat = null;
            if (componentDoc != null)
            {
                // Only components with a loaded document get the unit scale; without one,
                // meterRatio stays 1.
                meterRatio = meterScale;
                // Progress is reported once per part per pass, before this part's share is added.
                if (componentDoc.GetType() == (int)swDocumentTypes_e.swDocPART)
                {
                    SceneApiWrapper.setProgress(compName, totalProgress);
                    totalProgress += progress;
                }
                string pathName = componentDoc.GetPathName();
                if (!String.IsNullOrEmpty(pathName))
                {
                    // The name becomes the file name without extension, so bracket-2 from
                    // C:\p\bracket.SLDPRT is keyed as bracket. All components of one file
                    // therefore share a key in instanceMap.
                    int slashOffset = pathName.LastIndexOf('\\') + 1;
                    int dotOffset = pathName.LastIndexOf('.');
                    int length = dotOffset - slashOffset;
                    compName = pathName.Substring(slashOffset, length);
                }
                Object[] renderMats = comp.GetRenderMaterials2((int)swInConfigurationOpts_e.swThisConfiguration, null) as Object[];
                SetRenderMatMaps(renderMats);
                // An inherited assembly material takes priority. Otherwise the component's own
                // material, found by select-by-ID string, is used. Only for a subassembly does the
                // material on its document serve as the fallback.
                if (asmMat == null)
                {
                    if (!asmCompMats.TryGetValue(selectByIdString, out asmMat))
                        if (componentDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                            modelDocMats.TryGetValue(pathName, out asmMat);
                }
                // Looked up even when asmMat is set, because GetFaceMaterial uses it as the last
                // fallback for faces.
                modelDocMats.TryGetValue(pathName, out modelDocMat);
            }
            // The group opens before the flags and bodies below, which are written into it.
            if (!outputDefinitions)
            {
                SceneApiWrapper.beginGroup(compName);
                OutputTransform(comp, meterScale);
            }
            // Selection is inherited: once a parent is selected, every descendant counts as
            // selected.
            bool selected = parentSelected || selectedObjects.Contains(selectByIdString);
            // Called in both passes. UpdateData caches the first answer per component name, so the
            // second pass gets the same result.
            bool updated = UpdateData.IsUpdated(IncludeNurbs, asmMat, modelDocMat, faceMats, featMats, bodyMats, comp, this);
            // Example: when updating an existing model with nothing selected, an unchanged
            // component gets output false, so only the luxGROUP_NO_COLLAPSE flag is set.
            bool output = ((Export || !hadModel) || selected || updated);
            // bodyInfo receives one swBodyInfo_e value per body, in the same order as bodies.
            Object[] bodies = comp.GetBodies3((int)swBodyType_e.swAllBodies, out Object bodyInfo) as Object[];
            luxFlags flags = GetFlags(output, bodies != null);
            if (flags != 0)
                SceneApiWrapper.setFlags((int)flags);
            if (output)
            {

                // Set when any body is a user body. Such components never share meshes as
                // instances.
                bool hasWire = false;
                if (bodies != null)
                {
                    foreach (swBodyInfo_e bI in (Array)bodyInfo) {
                        if (bI == swBodyInfo_e.swUserBody_e)
                        {
                            hasWire = true;
                            break;
                        }
                    }

                    // True when there is neither an assembly material nor a user body. Only then
                    // can meshes be shared between components of the same file and configuration.
                    bool isModelDocMatNull = (asmMat == null && !hasWire);
                    // Looks up the pair of file name and configuration. The first sharable
                    // component of a pair that reaches the first-pass branch below creates the
                    // entry.
                    bool hasInstance = (instanceMap.ContainsKey(compName) && instanceMap[compName].ContainsKey(configName));

                    // We only need to output body definition for 1st pass and when material is not attached to this body
                    // if material is attached to the particular body, material (mesh) is not shared accross other instances
                    if (outputDefinitions && !hasInstance && isModelDocMatNull)
                    {
                        if (!instanceMap.ContainsKey(compName))
                            instanceMap[compName] = new Dictionary<string, SwConfiguratedPart>();
                        if (!instanceMap[compName].ContainsKey(configName))
                            instanceMap[compName][configName] = new SwConfiguratedPart();
                        SwConfiguratedPart swCompBody = instanceMap[compName][configName];
                        OutputBodies(comp, compName, asmMat, modelDocMat, meterRatio, swCompBody);
                    }

                    // Model has non-material attached body & we've already written its definition.
                    // We output instance only for 2nd pass 
                    if (!outputDefinitions && isModelDocMatNull && hasInstance)
                    {
                        foreach (SwBody swBody in instanceMap[compName][configName].swBodies)
                        {
                            foreach (KeyValuePair<int, KsBody> entry in swBody.ksBodies)
                            {
                                int matId = entry.Key;
                                OutputKsBodyInstance(matId, entry.Value, compName);
                            }
                        }
                    }
                    // Otherwise the bodies are written for this instance in the 2nd pass (It should be handled by its own grouping)
                    else if (!outputDefinitions)
                    {
                        if (!instanceMap.ContainsKey(compName))
                            instanceMap[compName] = new Dictionary<string, SwConfiguratedPart>();
                        if (!instanceMap[compName].ContainsKey(configName))
                            instanceMap[compName][configName] = new SwConfiguratedPart();
                        SwConfiguratedPart swCompBody = instanceMap[compName][configName];
                        OutputBodies(comp, compName, asmMat, modelDocMat, meterRatio, swCompBody);
                    }

                }
            }
            // Clear render mat maps
            faceMats.Clear();
            featMats.Clear();
            bodyMats.Clear();

            // Children receive asmMat as resolved here, so an assembly material covers the whole
            // subtree.
            OutputChildren(comp, asmMat, progress, selected);
            if (!outputDefinitions)
            {
                
                // Animation is written after the children, just before the group closes.
                AnimationCollector.outputAnimationsForComp(comp);
                SceneApiWrapper.endGroup();
            }
        }

        /// <summary>
        /// Finds the name of the camera shown in the active view. Camera features are counted in
        /// feature-tree order, sub-features included. The feature whose count equals the active
        /// camera's ID is returned, so ID 1 picks the second camera feature. Returns an empty
        /// string when the view has no camera or no count matches.
        /// </summary>
        private string GetActiveCameraName(ModelDoc2 rootModelDoc)
        {
            IFeature kk = rootModelDoc.FirstFeature();
            Feature feature;
            IModelView mod = rootModelDoc.ActiveView;
            Camera activeCamera = mod.Camera;
            int activeCameraID = 100;
            int iCameraCount = 0;
            if (activeCamera == null)
                return "";
            activeCameraID = activeCamera.ID;
            while (kk != null)
            {
                feature = kk.GetFirstSubFeature();

                while (feature != null)
                {
                    if (feature.GetTypeName() == "CameraFeature")
                    {
                        if (activeCameraID == iCameraCount)
                        {
                            return feature.Name;
                        }
                        iCameraCount++;
                    }
                    feature = feature.GetNextSubFeature();
                }
                kk = kk.GetNextFeature();
            }

            return "";
        }

        /// <summary>
        /// Writes each detected camera. The view is switched to each camera by name before its
        /// position and vectors are read. Positions are scaled into document units, while the view
        /// and up vectors are directions and stay unscaled. For an orthographic camera, the
        /// position is replaced by position plus view vector, scaled by -0.33.
        /// </summary>
        private void OutputCameras(ModelDoc2 rootModelDoc, Dictionary<int, Tuple<Camera, string>> cameraList)
        {
            IModelView mod = rootModelDoc.ActiveView;
            foreach (Tuple<Camera, string> camTup in cameraList.Values)
            {
                Camera cam = camTup.Item1;
                mod.SetCameraByName(camTup.Item2);
                
                MathPoint position = cam.GetPosition();
                MathVector viewVector = cam.GetViewVector();
                MathVector upVector = cam.GetUpVector();
                if (!cam.Perspective)
                    position = position.IAddVector(viewVector).IScale(-0.33);

                SceneApiWrapper.beginCamera(camTup.Item2);
                SceneApiWrapper.setCamera(
                    (float)position.ArrayData[0] * meterScale, (float)position.ArrayData[1] * meterScale, (float)position.ArrayData[2] * meterScale,
                    (float)viewVector.ArrayData[0], (float)viewVector.ArrayData[1], (float)viewVector.ArrayData[2],
                    (float)upVector.ArrayData[0], (float)upVector.ArrayData[1], (float)upVector.ArrayData[2], !cam.Perspective, (float)(cam.FieldOfViewAngle * 57.3));
                // The camera's animation is written before the camera closes.
                AnimationCollector.outputAnimationsForCamera(cam);
                SceneApiWrapper.endCamera();
            }
        }

        /// <summary>
        /// Collects every camera feature in feature-tree order. The nth camera feature is paired
        /// with GetCameraById(n) and keyed by that camera's ID. The view is switched to each camera
        /// in turn, so afterwards it shows the last one. Dictionary.Add throws if two cameras
        /// report the same ID. The result is also handed to AnimationCollector.
        /// </summary>
        private Dictionary<int, Tuple<Camera, string>> detectCameras(ModelDoc2 rootModelDoc)
        {
            ModelDocExtension modelDocExt = rootModelDoc.Extension;
            IFeature kk = rootModelDoc.FirstFeature();
            Feature feature;
            IModelView mod = rootModelDoc.ActiveView;
            Camera activeCamera = mod.Camera;

            Dictionary<int, Tuple<Camera, string>> cameras = new Dictionary<int, Tuple<Camera, string>>();
            // Rebuilt on every call.
            cameraNames = new List<string>();
            
            String tempCameraName = "";
            int tempCameraID = 0;

            while (kk != null)
            {
                feature = kk.GetFirstSubFeature();

                while (feature != null)
                {
                    if (feature.GetTypeName() == "CameraFeature")
                    {
                        tempCameraName = feature.Name;
                        cameraNames.Add(tempCameraName);
                        Camera cam = modelDocExt.GetCameraById(tempCameraID++);
                        mod.SetCameraByName(tempCameraName);
                        cameras.Add(cam.ID, new Tuple<Camera, string>(cam, tempCameraName));
                    }
                    feature = feature.GetNextSubFeature();
                }
                kk = kk.GetNextFeature();
            }
            AnimationCollector.setCameraDictionary(cameras);
            return cameras;
        }
        
        /// <summary>
        /// Chooses the flags for a component group. With output false, the result is
        /// luxGROUP_NO_COLLAPSE, 0x0001. In the second pass with output and bodies, it is 0x0001 |
        /// 0x8000 | 0x0400 = 0x8401. In the second pass with output but no bodies, it is 0x8000. In
        /// the first pass with output, it is 0, and the caller then skips setFlags.
        /// </summary>
        private luxFlags GetFlags(bool output, bool hasBodies)
        {
            luxFlags flags = (luxFlags)0;
            if (!output || (hasBodies && !outputDefinitions))
                flags = flags | luxFlags.luxGROUP_NO_COLLAPSE;
            if (output && !outputDefinitions)
                flags = flags | luxFlags.luxGROUP_REMOVE_UNUSED_GROUPS;
            if (output && hasBodies && !outputDefinitions)
                flags = flags | luxFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;
            return flags;
        }

        /// <summary>
        /// Returns how many document units make one meter, e.g. 1000 for millimeters. Unlisted
        /// units keep 1.
        /// </summary>
        private float GetMeterScale(ModelDoc2 modelDoc)
        {
            float _meterScale = 1;
            short[] dMeasurement = modelDoc.GetUnits() as short[];
            if (dMeasurement != null)
            {
                // The first element returned by GetUnits is the length unit. Feet and feet-inches
                // both use 3.28084; for inches, 0.0254 × 39.37008 ≈ 1.
                swLengthUnit_e swUnit = (swLengthUnit_e)dMeasurement[0];
                switch (swUnit)
                {
                    case swLengthUnit_e.swANGSTROM:
                        _meterScale = (float)1e10;
                        break;
                    case swLengthUnit_e.swCM:
                        _meterScale = (float)100;
                        break;
                    case swLengthUnit_e.swFEET:
                        _meterScale = (float)3.28084;
                        break;
                    case swLengthUnit_e.swFEETINCHES:
                        _meterScale = (float)3.28084;
                        break;
                    case swLengthUnit_e.swINCHES:
                        _meterScale = (float)39.37008;
                        break;
                    case swLengthUnit_e.swMETER:
                        _meterScale = (float)1;
                        break;
                    case swLengthUnit_e.swMICRON:
                        _meterScale = (float)1e6;
                        break;
                    case swLengthUnit_e.swMIL:
                        _meterScale = (float)39370.08;
                        break;
                    case swLengthUnit_e.swMM:
                        _meterScale = (float)1000;
                        break;
                    case swLengthUnit_e.swNANOMETER:
                        _meterScale = (float)1e9;
                        break;
                    case swLengthUnit_e.swUIN:
                        _meterScale = (float)39370080;
                        break;
                    default:
                        break;
                }
            }

            return _meterScale;
        }

        /// <summary>
        /// Counts lightweight and fully lightweight components in the subtree rooted at comp, comp
        /// included.
        /// </summary>
        public int CountLightWeight(Component2 comp)
        {
            int cnt = 0;
            swComponentSuppressionState_e state = (swComponentSuppressionState_e)comp.GetSuppression();
            if (state == swComponentSuppressionState_e.swComponentLightweight || state == swComponentSuppressionState_e.swComponentFullyLightweight)
                cnt++;

            Object[] children = comp.GetChildren() as Object[];
            if (children != null)
            {
                foreach (Component2 child in children)
                {
                    cnt += CountLightWeight(child);
                }
            }
            return cnt;
        }

        /// <summary>
        /// Rebuilds selectedObjects from the document's current selection, with indices running
        /// from 1 to the count. An item inside a component, such as a face, adds its owning
        /// component. An item with no owning component is added only when it is itself a component
        /// selection.
        /// </summary>
        void makeSelectionSet(ModelDoc2 doc)
        {
            selectedObjects.Clear();
            SelectionMgr selMan = doc.SelectionManager as SelectionMgr;
            int cnt = selMan.GetSelectedObjectCount2(-1);
            for (int i = 1; i <= cnt; i++)
            {
                swSelectType_e selType = (swSelectType_e)selMan.GetSelectedObjectType3(i, -1);
                Component2 comp = selMan.GetSelectedObjectsComponent4(i, -1) as Component2;
                if (comp != null)
                {
                    string compId = comp.GetSelectByIDString();
                    selectedObjects.Add(compId);
                }
                else if (selType == swSelectType_e.swSelCOMPONENTS)
                {
                    Component2 obj = selMan.GetSelectedObject6(i, -1) as Component2;
                    if (obj != null)
                    {
                        string compId = obj.GetSelectByIDString();
                        selectedObjects.Add(compId);
                    }
                }
            }
        }
        /// <summary>
        /// Runs one export or live update of the active document. The steps run in this order:
        /// lightweight check, unit scale, probe and animation prompt, camera detection, opening the
        /// file or connecting, two passes over the root component, then cleanup. Early returns
        /// before the file opens or the connection is made need no cleanup; the drawing case closes
        /// what it opened.
        /// </summary>
        public void outputDoc()
        {
            if (iSwApp.ActiveDoc == null) return;
            ModelDoc2 modelDoc = iSwApp.ActiveDoc as ModelDoc2;
            if (modelDoc == null) return;
            makeSelectionSet(modelDoc);
            if (modelDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                AssemblyDoc assemblyDoc = null;
                assemblyDoc = (AssemblyDoc)modelDoc;
                Object[] comps = assemblyDoc.GetComponents(true) as Object[];
                int lwCount = 0;
                if (comps != null)
                    foreach (Component2 comp in comps)
                    {
                        lwCount += CountLightWeight(comp);
                    }
                // lwCount sums the recursive counts over GetComponents(true). With resolving
                // enabled, components are resolved silently. Otherwise Yes resolves them and turns
                // the option on for later runs of this instance, No exports them as they are, and
                // Cancel stops.
                if (lwCount > 0)
                {
                    if (ResolveLightWeights)
                    {
                        assemblyDoc.ResolveAllLightWeightComponents(false);
                    }
                    else
                    {
                        DialogResult dRes = MessageBox.Show("Lightweight Components detected. For best results, all components should be fully resolved. Automatic resolving can be enabled in the KeyShot plugin settings.\n\nExport with fully resolved components?", "KeyShot Add-in", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (dRes == DialogResult.Yes)
                        {
                            ResolveLightWeights = true;
                            assemblyDoc.ResolveAllLightWeightComponents(false);
                        }
                        if (dRes == DialogResult.Cancel)
                            return;
                    }
                }
            }

            // Per-run state is reset before anything is written.
            this.AnimationCollector.reset();
            this.totalProgress = 0.0f;
            this.meterScale = GetMeterScale(modelDoc);
            this.AnimationCollector.setMeterScale(meterScale);
            // Marked disconnected while the target is set up; it is set true only after the root
            // group opens.
            SceneApiWrapper.connected = false;
            StringBuilder szKsVersion = new StringBuilder(200);
            string nameWithPath = modelDoc.GetPathName();
            // The scene name is the file name without extension, or a fixed name for an unsaved
            // document.
            string name = nameWithPath;
            if (String.IsNullOrEmpty(name))
            {
                name = "SOLIDWORKS document";
            }
            else
            {
                int slashOffset = name.LastIndexOf('\\') + 1;
                int dotOffset = name.LastIndexOf('.');
                int length = dotOffset - slashOffset;
                name = name.Substring(slashOffset, length);
            }
            // probeKeyShot reports through hadModel whether a model exists to update. When it
            // stays false, every component is output.
            hadModel = false;
            int err;
            // Only update mode passes the document name.
            if (Update)
                SceneApiWrapper.probeKeyShot(name, keyShotVersion-1, keyShotVersion+1, Update, ref hadModel);
            else
                SceneApiWrapper.probeKeyShot("", keyShotVersion - 1, keyShotVersion + 1, Update, ref hadModel);

            // The user can cancel in the animation prompt, which ends the run.
            bool ok = AnimationCollector.promptForAnimations(modelDoc);
            if (!ok)
                return;

            String filename = "";
            String selectedCamera;
            // Read before detectCameras, because detection switches the view to each camera and
            // would change the answer.
            selectedCamera = GetActiveCameraName(modelDoc);
            Dictionary<int, Tuple<Camera, string>> cameraList = detectCameras(modelDoc);

            int flags = 0x62831853;
            // Export writes to a file chosen in a save dialog; cancelling returns before anything
            // is opened.
            if (Export)
            {

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.InitialDirectory = Environment.ExpandEnvironmentVariables("%USERPROFILE%/Documents");
                sfd.Filter = "KeyShot scenes (*.bip)|*.bip";
                sfd.FilterIndex = 1;
                sfd.RestoreDirectory = true;
                sfd.AddExtension = true;
                sfd.CheckFileExists = false;
                sfd.DefaultExt = ".bip";
                if (sfd.ShowDialog() == DialogResult.OK && !String.IsNullOrEmpty(sfd.FileName))
                {
                    //Get the path of specified file
                    filename = sfd.FileName;
                    SceneApiWrapper.openFile(filename, name, Upaxis, meterScale, selectedCamera, flags);
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Live mode passes four characters of the application's base build string,
                // starting at index 2, to connect. szKsVersion, with 200 characters of capacity,
                // receives text that is shown when connect returns nonzero.
                iSwApp.GetBuildNumbers(out string baseVersion, out _);
                string versionString = baseVersion.Substring(2, 4);
                err = -1;
                if (Update)
                    err = SceneApiWrapper.connect(name, szKsVersion, szKsVersion.Capacity, Upaxis, meterScale, keyShotVersion - 1, keyShotVersion + 1, Update, selectedCamera, flags, versionString);
                else
                    err = SceneApiWrapper.connect("", szKsVersion, szKsVersion.Capacity, Upaxis, meterScale, keyShotVersion - 1, keyShotVersion + 1, Update, selectedCamera, flags, versionString);
                if (err != 0)
                {
                    MessageBox.Show("An error occured during connection to KeyShot: \n" + szKsVersion, "KeyShot Add-in");
                    return;
                }
                
            }
            // Root group for the whole document, flagged 1, which is luxGROUP_NO_COLLAPSE.
            SceneApiWrapper.beginGroup(name);
            SceneApiWrapper.setFlags(1);
            SceneApiWrapper.connected = true;
            bool parentSelected = false;

            // A drawing has no geometry, so the root group and the target are closed and the run
            // stops. A part is treated as selected, so all of it is output.
            switch ((swDocumentTypes_e)modelDoc.GetType())
            {
                case swDocumentTypes_e.swDocNONE:
                    break;
                case swDocumentTypes_e.swDocDRAWING:
                    SceneApiWrapper.endGroup();
                    if (Export)
                        SceneApiWrapper.closeFile();
                    else
                        SceneApiWrapper.disconnect();
                    SceneApiWrapper.connected = false;
                    return;
                case swDocumentTypes_e.swDocPART:
                    parentSelected = true;
                    break;
                case swDocumentTypes_e.swDocASSEMBLY:
                    break;
                default:
                    break;
            }
            // Animations are collected before the camera and component output that writes them.
            AnimationCollector.collectAnimations(modelDoc);
            Configuration activeConfig = modelDoc.ConfigurationManager.ActiveConfiguration as Configuration;
            Component2 rootComponent = activeConfig.GetRootComponent3(false) as Component2;
            RenderMaterial modelDocMat = null;
        
            ModelDocExtension modelDocExt = modelDoc.Extension;
            // Cameras are written inside the root group, before the components.
            OutputCameras(modelDoc, cameraList);
            if (modelDocExt != null)
            {
                // Document-level materials go into the maps before the walk, so the root and its
                // components can find component and document materials. For an assembly, the
                // material on the document itself becomes the root's assembly material.
                object[] renderMats = modelDocExt.GetRenderMaterials2((int)swInConfigurationOpts_e.swThisConfiguration, null) as object[];
                SetRenderMatMaps(renderMats);
                if (modelDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                {
                    modelDocMats.TryGetValue(nameWithPath, out modelDocMat);
                }
                
            }
            
            // Two passes over the same tree with progress shares of 0.8 and 0.2: definitions
            // first, then groups and instances. The second pass depends on the instanceMap built
            // by the first.
            outputDefinitions = true;
            float firstProgress = 0.8f;
            OutputComponent(rootComponent, modelDocMat, firstProgress, (selectedObjects.Contains("") || parentSelected));
            outputDefinitions = false;
            float progress = 0.2f;
            OutputComponent(rootComponent, modelDocMat, progress, (selectedObjects.Contains("") || parentSelected));

            SceneApiWrapper.endGroup();
            // Closes the file or disconnects, then clears per-run state. UpdateData.Clear keeps
            // this run's snapshots as the baseline for the next update.
            if (Export)
            {
                SceneApiWrapper.closeFile();
                MessageBox.Show("Successfully exported to \"" + filename + "\"", "KeyShot Add-in");
            }
            else
            {
                SceneApiWrapper.disconnect();
            }
            
            SceneApiWrapper.connected = false;
            this.AnimationCollector.reset();
            UpdateData.Clear();
            instanceMap.Clear();
            asmCompMats.Clear();
            modelDocMats.Clear();
        }
        /// <summary>
        /// Remembers, by component name, a snapshot of what shaped each component's output. Its
        /// fields are static, so the snapshots outlive a single run. IsUpdated compares this run's
        /// snapshot with the previous run's, and Clear at the end of a run makes this run's
        /// snapshots the previous ones.
        /// </summary>
        private static class UpdateData
        {
            /// <summary>
            /// Snapshot of one component: the NURBS option, the inherited and document materials,
            /// material names per face, feature and body, body update stamps and child suppression.
            /// </summary>
            class UpdateValue
            {
                public bool IncludeNurbs { private set; get; }
                public RenderMaterial AsmMat { private set; get; }
                public RenderMaterial ModelDocMat { private set; get; }
                public Dictionary<Face2, string> FaceMats { private set; get; }
                public Dictionary<int, string> FeatMats { private set; get; }
                public Dictionary<string, string> BodyMats { private set; get; }
                public Dictionary<string, int> BodyUpdateStampMap { private set; get; }
                public Dictionary<string, bool> CompChildrenSuppressMap { private set; get; }
                public UpdateValue(bool includeNurbs, RenderMaterial asmMat, RenderMaterial modelDocMat, Dictionary<Face2, RenderMaterial> faceMats, Dictionary<int, RenderMaterial> featMats, Dictionary<string, RenderMaterial> bodyMats, Component2 comp, ModelOutputter modelOutputter)
                {
                    IncludeNurbs = includeNurbs;
                    AsmMat = asmMat;
                    ModelDocMat = modelDocMat;
                    FaceMats = GetMaterialMap(faceMats, comp, modelOutputter);
                    FeatMats = GetMaterialMap(featMats, comp, modelOutputter);
                    BodyMats = GetMaterialMap(bodyMats, comp, modelOutputter);
                    SetBodyUpdateStampData(comp);
                    SetComponentChildrenSuppressData(comp);
                }
                /// <summary>
                /// Maps each key to its generated material name, so snapshots compare by name,
                /// which holds file, color and texture, rather than by material object.
                /// </summary>
                private Dictionary<TKey, string> GetMaterialMap<TKey>(Dictionary<TKey, RenderMaterial> dic, Component2 comp, ModelOutputter modelOutputter)
                {
                    return dic.ToDictionary(x => x.Key, x => modelOutputter.GetMaterialInfo(x.Value, comp.Name2, modelOutputter.SeparateMaterials).Name);
                }

                /// <summary>
                /// Maps each body's selection id to its update stamp.
                /// </summary>
                private void SetBodyUpdateStampData(Component2 comp)
                {
                    BodyUpdateStampMap = new Dictionary<string, int>();
                    var bodies = comp.GetBodies3((int)swBodyType_e.swAllBodies, out var vBodies) as Object[];
                    if (bodies != null)
                    {
                        foreach (Body2 body in bodies)
                            BodyUpdateStampMap[body.GetSelectionId()] = body.GetUpdateStamp();
                    }
                }
                /// <summary>
                /// Maps each child's name to whether GetSuppression returns 0.
                /// </summary>
                private void SetComponentChildrenSuppressData(Component2 comp)
                {
                    CompChildrenSuppressMap = new Dictionary<string, bool>();
                    Object[] children = comp.GetChildren() as Object[];

                    if (children != null)
                    {
                        foreach (Component2 child in children)
                            CompChildrenSuppressMap[child.Name2] = child.GetSuppression() == 0;
                    }
                }
                /// <summary>
                /// True when anything differs: the NURBS option, either material object by
                /// reference, any material-name map, a body stamp or the child suppression map.
                /// </summary>
                public bool IsUpdated(UpdateValue uv)
                {
                    bool isUpdated = !(this.IncludeNurbs == uv.IncludeNurbs
                        && ReferenceEquals(this.AsmMat, uv.AsmMat)
                        && ReferenceEquals(this.ModelDocMat, uv.ModelDocMat)
                        && this.DictionaryEquals(FaceMats, uv.FaceMats)
                        && this.DictionaryEquals(FeatMats, uv.FeatMats)
                        && this.DictionaryEquals(BodyMats, uv.BodyMats)
                        && !IsBodyUpdateStampUpdated(uv.BodyUpdateStampMap)
                        && this.DictionaryEquals(CompChildrenSuppressMap, uv.CompChildrenSuppressMap));
                    return isUpdated;
                }
                /// <summary>
                /// True when a body is new or its stamp grew, for example from 12 to 13. Only
                /// bodies present now are checked.
                /// </summary>
                private bool IsBodyUpdateStampUpdated(Dictionary<string, int> newBodyUpdateStampMap)
                {
                    foreach (var key in newBodyUpdateStampMap.Keys)
                    {
                        if (!BodyUpdateStampMap.ContainsKey(key) || BodyUpdateStampMap[key] < newBodyUpdateStampMap[key])
                            return true;
                    }
                    return false;
                }
                /// <summary>
                /// Equal when the counts match and neither side has a key-value pair that the other
                /// lacks.
                /// </summary>
                private bool DictionaryEquals<TKey, TValue>(Dictionary<TKey, TValue> left, Dictionary<TKey, TValue> right)
                {
                    return left.Count == right.Count && !left.Except(right).Any() && !right.Except(left).Any();
                }
            }
            /// <summary>
            /// Per-run cache of results by component name, so both passes get the same answer.
            /// </summary>
            private static Dictionary<string, bool> updateMap = new Dictionary<string, bool>();
            private static Dictionary<string, UpdateValue> prevUpdateValues = new Dictionary<string, UpdateValue>();
            private static Dictionary<string, UpdateValue> newUpdateValues = new Dictionary<string, UpdateValue>();
            /// <summary>
            /// The first call for a name in a run builds the snapshot and decides. A name not seen
            /// in the previous run counts as updated. Later calls return the cached value, and
            /// components that share a Name2 share one entry.
            /// </summary>
            public static bool IsUpdated(bool includeNurbs, RenderMaterial asmMat, RenderMaterial modelDocMat, Dictionary<Face2, RenderMaterial> faceMats, Dictionary<int, RenderMaterial> featMats, Dictionary<string, RenderMaterial> bodyMats, Component2 comp, ModelOutputter modelOutputter)
            {
                if (!updateMap.ContainsKey(comp.Name2))
                {
                    newUpdateValues[comp.Name2] = new UpdateValue(includeNurbs, asmMat, modelDocMat, faceMats, featMats, bodyMats, comp, modelOutputter);
                    updateMap[comp.Name2] = !prevUpdateValues.ContainsKey(comp.Name2) || prevUpdateValues[comp.Name2].IsUpdated(newUpdateValues[comp.Name2]);
                }
                return updateMap[comp.Name2];
            }
            /// <summary>
            /// Replaces prevUpdateValues with this run's snapshots and empties the cache and the
            /// new snapshots.
            /// </summary>
            public static void Clear()
            {
                updateMap.Clear();
                prevUpdateValues.Clear();
                foreach (var kv in newUpdateValues) 
                {
                    prevUpdateValues.Add(kv.Key, kv.Value);
                }
                newUpdateValues.Clear();
            }
        }
        /// <summary>
        /// Group flag bits, combined with |. For example, the 0x00010400 used for body groups is
        /// luxGROUP_BODY | luxGROUP_REMOVE_UNUSED_OBJECTS.
        /// </summary>
        enum luxFlags
        {
            luxGROUP_NO_COLLAPSE = 0x0001,  // Never collapse this group.
            luxGROUP_EXPANDED = 0x0002,  // Mark as expanded (GUI).
            luxGROUP_MERGED_GROUP = 0x0004,  // Mark as a merged group (tooltip).
            luxGROUP_MERGED_PARTS = 0x0008,  // Mark as having merged parts.
            luxGROUP_HAS_ANIMATION = 0x0010,  // Mark as having animation.
            luxGROUP_UPDATE_MODE = 0x0020,  // Update when not in connected mode
            luxGROUP_UPDATE_TRANSFORM_MODE = 0x0040,  // Update transform when not in connected mode
            luxGROUP_UPDATE_MERGE = 0x0080,  // Don't update unless none of its ancestors are merged.
            luxGROUP_LOCAL_TRANSFORM_TEXTURE = 0x0100,  // Mark as having a local transform.
            luxGROUP_KEEP_EMPTY = 0x0200,  // Mark as not to be deleted, even when empty.
            luxGROUP_REMOVE_UNUSED_OBJECTS = 0x0400,  // Mark children for deletions when unused.
            luxGROUP_DELETED = 0x0800,  // Mark as deleted.
            luxGROUP_LOCKED = 0x1000,  // Mark as locked.
            luxGROUP_PROCESSED = 0x2000,  // Mark as processed.
            luxGROUP_HIDDEN = 0x4000,  // Mark as hidden.
            luxGROUP_REMOVE_UNUSED_GROUPS = 0x8000,  // Mark children for deletions when unused.
            luxGROUP_BODY = 0x00010000,    // Mark as a Body.
            luxGROUP_SCENE_SET = 0x00020000,    // Mark as the SceneSet.
            luxGROUP_HAS_CENTER = 0x00040000,    // Mark as having center of mass data.
            luxGROUP_HIDDEN_SCENE_SET = 0x00080000,    // Mark as hidden from GUI via SceneSet.
        };
    }
}
