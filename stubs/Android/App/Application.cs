// Stand-in for Mono.Android: Android.App.Application.
namespace Android.App
{
    public class Application
    {
    }
}
