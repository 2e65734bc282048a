// Stand-in for the host framework's logger (DataIO.Logger): writes each line to the console.
using System;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        private readonly string _name;

        public DAIOLogger(string name) { _name = name; }

        public void Info(string message) => Console.WriteLine($"INFO  {_name}: {message}");

        public void Info(string format, params object[] args) => Info(string.Format(format, args));

        public void Error(string message) => Console.WriteLine($"ERROR {_name}: {message}");
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            var caller = new System.Diagnostics.StackFrame(1, false).GetMethod()?.DeclaringType;
            return new DAIOLogger(caller?.Name ?? "Driver");
        }
    }
}
