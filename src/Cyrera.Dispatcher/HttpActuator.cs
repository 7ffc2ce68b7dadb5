/*
 * Ignores the job's contents and fetches shop authorization for the configured shop client through
 * a resolved service, always returning 1.
 */
using Cyrera.Core;
using Cyrera.ShopServices;

namespace Cyrera.Dispatcher
{
    [InjectionService]
    public class HttpActuator : IBusActuator
    {
        public HttpActuator()
        {

        }
        public short Execute(CyreraJobInfo job)
        {
            var httpService = AutoFacManager.Resolve<IShopAuthFileService>();
            httpService.GetShopAuth(CyreraOption.ShopClientId);
            return 1;
        }
    }
}
