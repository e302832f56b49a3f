/*
 * Registers the add-in's own worksheet functions from its assembly and calls them through the
 * HostBridge lookup. WpsHello greets a name and returns the #VALUE! error for an empty one,
 * WpsGetVersion returns a string starting with Version=, and WpsCheckWizard reports that it is not
 * inside the function wizard.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.StandIn;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    public class UdfTests
    {
        [Fact]
        public void Own_functions_registered_from_the_assembly_answer_through_the_stand_in()
        {
            UdfRegistrar.RegisterFromAssembly(typeof(ExcelDnaUDF).Assembly, "NorveDex.AddIn");

            var hello = HostBridge.FindFunction("WpsHello");
            Assert.Equal("Hello, 李", hello.Invoke(new object[] { "李" }));
            Assert.Equal(ExcelError.ExcelErrorValue, hello.Invoke(new object[] { "" }));
            Assert.StartsWith("Version=", (string)HostBridge.FindFunction("WpsGetVersion").Invoke(new object[0]));
            Assert.Equal("不在函数向导中", HostBridge.FindFunction("WpsCheckWizard").Invoke(new object[0]));
        }
    }
}
