using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace DesktopSoftToken
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
        public Installer()
        {
            InitializeComponent();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            // The token store is reset when an uninstall begins (the object is built for install and
            // commit too; Mono's installutil calls no Uninstall) and on uninstall.
            base.OnBeforeUninstall(savedState);
            Util.ResetStore();
        }


        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // Base uninstall runs first; the store is cleared only if it completes without
            // throwing.
            base.Uninstall(savedState);
            Util.ResetStore();
        }
    }
}
