/*
 * Web API authorization filter whose OnAuthorization override does nothing, so each request
 * continues on to its action.
 */
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Cyrera.ShopPay
{
    public class AuthFilterAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {

        }
    }
}
