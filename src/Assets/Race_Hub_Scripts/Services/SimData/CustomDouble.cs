/*
 * Holds one double in a class, so every holder shares a single mutable value.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public class CustomDouble
    {
        public double Value;
    }
}
