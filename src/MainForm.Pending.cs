using System;
using System.Windows.Forms;

namespace CalnoMex.Edge.Agent
{
    // Members whose issues are still open; each throws naming its issue.
    public partial class MainForm : Form
    {




        private void InstallServiceAndAutoStart() { throw new NotImplementedException("issue 7"); }
        private void btnEnableAutoStart_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 7"); }
        private void btnEnableAutoStart2_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 7"); }
    }
}
