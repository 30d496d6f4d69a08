/*
 * Supplies fixed account credentials by copying the two constants into the base class's UserName
 * and Password when constructed.
 */
namespace com.ixberel.pgcs.Quantix
{
    public class EsriUserCredentials : com.ixberel.portable.esri.EsriUserCredentialsBase
    {
        private const string USERNAME = "ESRI_USERNAME_PLACEHOLDER";
        private const string PASSWORD = "ESRI_PASSWORD_PLACEHOLDER";

        public EsriUserCredentials()
        {
            base.UserName = EsriUserCredentials.USERNAME;
            base.Password = EsriUserCredentials.PASSWORD;
        }
    }
}
