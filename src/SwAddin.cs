/*
 * Connects the add-in only after the scene bridge is set up, then hooks three menu items on part
 * and assembly documents to this object's public methods by name. Each item's method sets the
 * shared outputter's Export and Update flags and runs it on the active document, so the flags
 * always reflect the latest click.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublish;

namespace KeyShot11SwAddIn
{
    /// <summary>
    /// The add-in class that the CAD host loads: binds the scene bridge and adds the menu items
    /// Render, Update and Export, each sending the active document through one ModelOutputter.
    /// </summary>
    public class SwAddin : ISwAddin
    {
        /// <summary>
        /// Joined after each command as "command@menu", the item-and-menu form that AddMenuItem5
        /// and RemoveMenu take.
        /// </summary>
        const string menu = "@KeyShot 11";
        static readonly string[] commands = { "Render", "Update", "Export" };
        static readonly int[] docTypes = { (int)swDocumentTypes_e.swDocPART, (int)swDocumentTypes_e.swDocASSEMBLY };
        ISldWorks iSwApp;
        ModelOutputter modelOutputter;

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            iSwApp = (ISldWorks)ThisSW;
            if (!SceneApiWrapper.setup())
                return false;
            modelOutputter = new ModelOutputter(iSwApp, 11);
            iSwApp.SetAddinCallbackInfo2(0, this, Cookie);
            foreach (int docType in docTypes)
                foreach (string command in commands)
                    iSwApp.AddMenuItem5(docType, Cookie, command + menu, -1, command, "", command + " in KeyShot", "");
            return true;
        }

        public bool DisconnectFromSW()
        {
            // A null outputter means connecting failed before any menu was added, so there is
            // nothing to remove.
            if (modelOutputter != null)
                foreach (int docType in docTypes)
                    foreach (string command in commands)
                        iSwApp.RemoveMenu(docType, command + menu, command);
            return true;
        }

        public void Render()
        {
            Send(false, false);
        }

        public void Update()
        {
            Send(false, true);
        }

        public void Export()
        {
            Send(true, false);
        }

        void Send(bool export, bool update)
        {
            modelOutputter.Export = export;
            modelOutputter.Update = update;
            modelOutputter.outputDoc();
        }
    }
}
