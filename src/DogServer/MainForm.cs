// SCAFFOLD (to be replaced)
using System.Windows.Forms;

namespace DogServer
{
    public partial class MainForm : Form
    {
        public static bool startWithMinimized;
        public static int hostProgramListenPort;
    }
}
