using System.Windows;

namespace TransparentCaptureApp
{
    public partial class App : Application
    {
    }
}
