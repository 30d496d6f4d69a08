/*
 * Concrete locale that takes all its behaviour from LocaleBase.
 */
namespace com.ixberel.portable.application.framework
{
    public class Locale : LocaleBase
    {
        public Locale()
        {
        }
    }
}
