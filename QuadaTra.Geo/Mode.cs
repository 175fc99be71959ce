/*
 * Declares the three modes Beam, Smell and Wall used in the geometry namespace.
 */
namespace QuadaTra.Geo {
    public enum Mode { Beam, Smell, Wall }
}
