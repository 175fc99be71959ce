namespace QuadaTra.Geo
{
    public static class Engine
    {
        public static EngineResult Run(EngineInput inp) => new EngineResult();
    }
}
