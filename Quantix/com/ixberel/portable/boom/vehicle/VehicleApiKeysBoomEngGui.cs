/*
 * Empty subclass giving engineering-GUI vehicles their own API-keys type.
 */
using com.ixberel.pgcs.Quantix;

namespace com.ixberel.portable.boom.vehicle
{
    public class VehicleApiKeysBoomEngGui : VehicleApiKeysBoom
    {
    }
}
