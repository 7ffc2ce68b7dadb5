/*
 * Implements IAccountService as an empty class with a parameterless constructor.
 */
using Cyrera.Core;

namespace Cyrera.ShopServices
{
    [InjectionServiceAttribute]
    public class AccountService : IAccountService
    {
        public AccountService()
        { }
    }
}
