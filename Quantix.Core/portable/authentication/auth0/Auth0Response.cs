/*
 * Holds a user object alongside a message that starts empty rather than null.
 */
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Http;

namespace com.ixberel.portable.authentication.auth0

{
  public class Auth0Response
    {       
		public Auth0User User { get; set; }
		public string Message { get; set; } = string.Empty;
    }
}
