/*
 * Supplies the user name and password that EsriBase posts to get a token.
 */
namespace com.ixberel.portable.esri
{
	public interface IEsriUserCredentials
	{
		string UserName { get; }
		string Password { get; }
	}
}
