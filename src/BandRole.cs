/*
 * The four band roles; each value is the bit and stem index used for that role.
 */
namespace JajamaruBand;

public enum BandRole{
 Singer=0,
 Guitar=1,
 Bass=2,
 Drums=3,
}
