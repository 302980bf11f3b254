namespace WineFermentationAITool.LibFiles
{
    /// <summary>
    /// One swarm member. Position, velocity and personal best each have the full network weight
    /// shape.
    /// </summary>
    public class Particle
    {
        public Chromosome Position;
        public Chromosome Velocity;
        public Chromosome PersonalBest;
        public double Fitness;

        public Particle(int N1, int N2, int N3)
        {
            Position = new Chromosome(N1, N2, N3);
            // The personal best starts as a copy of the starting position, with no fitness yet, so
            // the first evaluation replaces it.
            PersonalBest = new Chromosome(Position) { Fitness = double.MaxValue };
            Velocity = new Chromosome(N1, N2, N3);
        }
    }
}
