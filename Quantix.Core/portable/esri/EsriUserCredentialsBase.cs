/*
 * Subclasses set both values, and EsriBase hashes them together as its credentials key.
 */
namespace com.ixberel.portable.esri
{
	public abstract class EsriUserCredentialsBase : IEsriUserCredentials
	{
		public string UserName { get; protected set; }
		public string Password { get; protected set; }
	}
}
