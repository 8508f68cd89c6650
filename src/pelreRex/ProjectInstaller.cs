/*
 * Lets installer tooling register the service under the LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace pelreRex
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
