/*
 * Defines four string constants that name vehicle families, such as VTOL and fixed wing.
 */
namespace com.ixberel.portable.geo.zone
{
  public static class VehicleFamily
  {
    public const string VTOL = "vtol";
    public const string QUAD = "quad";
    public const string FIXED_WING = "fixedWing";
    public const string VARIABLE_WING = "variableWing";
  }
}
