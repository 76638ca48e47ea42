using System;
using CymeVio;

namespace LibraryExample
{
    // Reads the policies and the computers of a data folder (the shipped Data folder by default,
    // or the folder named on the command line) and prints what they hold.
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
                Config.DataFolder = args[0];
            Console.WriteLine("Data folder: " + Config.DataFolder);

            Policies policies = new Policies();
            Console.WriteLine("Policies:");
            for (bool ok = policies.MoveFirstPolicy(); ok; ok = policies.MoveNextPolicy())
                Console.WriteLine("  {0}  {1}", policies.GetProperty("policyGUID"), policies.GetProperty("policyName"));

            Computers computers = new Computers();
            Console.WriteLine("Computers: {0}", computers.GetComputerCount());
            for (int i = 0; i < computers.GetComputerCount(); i++)
            {
                Computer computer = computers.GetComputerAt(i);
                Console.WriteLine("  {0}  {1}  policy {2}", computer.ComputerGuid, computer.ComputerName, policies.PolicyIdExists(computer.PolicyGuid));
            }
        }
    }
}
