using System.Windows;

namespace BabyChat
{
    public partial class App : Application
    {
    }
}
