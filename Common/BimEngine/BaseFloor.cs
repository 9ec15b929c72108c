namespace Common.BimEngine
{
    /// <summary>A level of a building model: its name and the height of its floor in render space.</summary>
    public class BaseFloor
    {
        public string Name { get; set; }
        public double Elevation { get; set; }
    }
}
