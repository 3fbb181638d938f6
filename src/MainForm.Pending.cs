using System;
using System.Windows.Forms;

namespace CalnoMex.Edge.Agent
{
    // Members whose issues are still open; each throws naming its issue.
    public partial class MainForm : Form
    {


        private string HttpPost(string url, string json, string token) { throw new NotImplementedException("issue 5"); }
        private void btnOnboardStart_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 5"); }
        private void btnSaveApply_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 5"); }
        private void btnOnboardPaste_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 5"); }
        private void txtOnboardKey_TextChanged(object sender, EventArgs e) { throw new NotImplementedException("issue 5"); }
        private void txtActivationKey_TextChanged(object sender, EventArgs e) { throw new NotImplementedException("issue 5"); }

        private void ManualSync() { throw new NotImplementedException("issue 6"); }
        private void btnSyncNow_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 6"); }
        private void btnResync_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 6"); }

        private void InstallServiceAndAutoStart() { throw new NotImplementedException("issue 7"); }
        private void btnEnableAutoStart_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 7"); }
        private void btnEnableAutoStart2_Click(object sender, EventArgs e) { throw new NotImplementedException("issue 7"); }
    }
}
