/*
 * An account service interface that declares no members.
 */
namespace Cyrera.ShopServices
{
    public interface IAccountService
    {
    }
}
