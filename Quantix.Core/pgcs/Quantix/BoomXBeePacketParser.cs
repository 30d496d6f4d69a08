/*
 * A concrete packet parser that passes the radio monitor id and listener to its base, which does
 * all parsing.
 */
namespace com.ixberel.pgcs.Quantix
{

   #region Using Statements
   using com.ixberel.portable.XBee;
   #endregion

   public class BoomXBeePacketParser : BoomXBeePacketParserBase
   {
      #region Public Constructors
        public BoomXBeePacketParser(int radioMonitorId, IXBeePacketParserListener listener)

         : base(radioMonitorId, listener)
      {
      }
      #endregion
   }
}
