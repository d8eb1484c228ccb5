// Stand-in for Caliburn.Micro's IoC service locator: the app's bootstrapper sets GetInstance.
namespace Caliburn.Micro;

public static class IoC
{
    public static Func<Type, string?, object> GetInstance = (type, key) =>
        throw new InvalidOperationException("IoC.GetInstance is not set.");

    public static T Get<T>(string? key = null) => (T)GetInstance(typeof(T), key);
}
