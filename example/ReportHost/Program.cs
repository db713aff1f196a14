using Evmeria.FENVITIX.EventPreprocessor;
using SQLSuiteEventLib;

namespace ReportHost
{
    // Does the host's part: creates the plug-in through the host's interface and hands it the
    // extract. Arguments: input file, output file, report GUID.
    class Program
    {
        static void Main(string[] args)
        {
            IReportEventPreprocessor preprocessor = new FENVITIXPreprocessor();
            preprocessor.ProcessFile(args[0], args[1], args[2]);
        }
    }
}
