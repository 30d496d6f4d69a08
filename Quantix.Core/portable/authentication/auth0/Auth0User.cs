namespace com.ixberel.portable.authentication.auth0
{
    /// <summary>
    /// The signed-in user of an Auth0 login result. No member of it is read.
    /// </summary>
    public class Auth0User
    {
    }
}
