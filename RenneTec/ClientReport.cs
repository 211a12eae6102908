/*
 * Holds a single report object in a public field, with no logic of its own.
 */
namespace RenneTec
{
    public class ClientReport
    {
        public SyvoLor.Report Report;
    }
}
