/*
 * Plain struct bundling a title with fourteen public float parameters.
 */
namespace HypercarX {
public struct ResolvedSpec {
    public string title;
    public float mass, powerW, torque, gear, radius, mu, cd, cl, area, crr;
    public float brakeScale, travel, rpmMax, wheelD;
}
}
