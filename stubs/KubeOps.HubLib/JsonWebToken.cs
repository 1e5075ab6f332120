// Replacement for the hub client's KubeOps.HubLib.JsonWebToken: reads the user from the hub's token,
// handing the token work to System.IdentityModel.Tokens.Jwt.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace KubeOps.HubLib.JsonWebToken
{
    public class PayloadModel
    {
        public string UserName { get; set; }
    }

    public class JsonWebTokenHelper
    {
        internal const string UserNameClaim = "username";

        /// <summary>
        /// A null, empty or malformed token throws.
        /// </summary>
        public PayloadModel ParseToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentException("No login token found, please login first.");
            }
            JwtSecurityToken jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
            return new PayloadModel { UserName = jwt.Claims.First(claim => claim.Type == UserNameClaim).Value };
        }
    }
}
