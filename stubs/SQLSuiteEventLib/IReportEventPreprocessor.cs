// Stand-in for the reporting host's SQLSuiteEventLib interface, which comes with the host
// program and can't be had here. It holds only the member that the plug-in implements.
namespace SQLSuiteEventLib
{
    public interface IReportEventPreprocessor
    {
        void ProcessFile(string inputFileName, string outputFileName, string reportGuid);
    }
}
