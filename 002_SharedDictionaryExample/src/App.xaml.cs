namespace SharedDictionaryExample
{
    public partial class App : System.Windows.Application
    {
    }
}
