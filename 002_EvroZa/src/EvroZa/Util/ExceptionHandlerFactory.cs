/*
 * Lazily builds one shared exception handler by loading the assembly and type named in the default
 * configured element from the library path, and registers a reset so that a later access rebuilds
 * it.
 */
namespace EvroZa.Util
{
    public class ExceptionHandlerFactory
    {
        static private Pellara.Office365.LockObject _lockObj = new Pellara.Office365.LockObject();
        static private IExceptionHandler _instance = null;
        static public IExceptionHandler Instance
        {
            get
            {
                // The outer check skips the lock once the handler exists. The inner check stops a
                // thread that waited on the lock from loading it a second time.
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            var configName = Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointConfig.ExceptionHandler.GetDefaultElement();
                            // If the created object is not an IExceptionHandler, `as` yields null,
                            // so the next access tries again.
                            _instance = System.Reflection.Assembly.LoadFrom(Pellara.Office365.Exchange.Util.IOEx.PathCombine(Pellara.Office365.FactoryBase.LibPath, configName.Assembly))
                                        .CreateInstance(configName.TypeFullName) as IExceptionHandler;
                            // Clearing the field lets the next get build a new handler.
                            Pellara.Office365.Exchange.InitDisposeStaticObject.RegisterDisposeObjectAction(() => { _instance = null; });
                        }
                    }
                }
                return _instance;
            }
        }
    }
}
