/*
 * Pairs a running process's name with its numeric ID.
 */
namespace UniversalIntegrator
{
    class WinProcess
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }
}
