// STAND-IN: this is not the linpack program that the client library's stress tests (TestLinPac,
// BravaRexCoreClient) launch, which cannot be had here. It keeps the contract TestLinPac uses with it:
//   Linpack.exe "<input file>" "<output file>"   (started through IProcessLaunchLibrary)
//   input file, linpack_input.txt in the XTU temp folder: line 1 the seconds to run, line 2 the
//     test's StressTestType name (TestMemory for the memory test, which solves larger systems).
//   output file, linpack_output.txt beside it: written once the time is up, PASSED when every
//     system solved checked out, else FAILED; the exit code is 0 or 1 to match. A program ended
//     early (a cancelled run) writes nothing.
// Until then it loads every logical processor by solving random linear systems (Gaussian
// elimination with partial pivoting) and checking each residual.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Linpack
{
    static class Program
    {
        static int Main(string[] args)
        {
            string[] input = File.ReadAllLines(args[0]);
            DateTime end = DateTime.Now.AddSeconds(int.Parse(input[0]));
            int size = input[1] == "TestMemory" ? 1000 : 200;
            bool passed = true;
            Thread[] threads = Enumerable.Range(0, Environment.ProcessorCount).Select(i => new Thread(() =>
            {
                Random random = new Random(i);
                while (DateTime.Now < end)
                {
                    if (!Solve(size, random))
                    {
                        passed = false;
                    }
                }
            })).ToArray();
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            File.WriteAllText(args[1], passed ? "PASSED" : "FAILED");
            return passed ? 0 : 1;
        }

        /// <summary>
        /// Solves one random system and checks the scaled residual as linpack does.
        /// </summary>
        static bool Solve(int n, Random random)
        {
            double[,] a = new double[n, n];
            double[] b = new double[n];
            for (int i = 0; i < n; i++)
            {
                b[i] = random.NextDouble();
                for (int j = 0; j < n; j++)
                {
                    a[i, j] = random.NextDouble();
                }
            }

            double[,] lu = (double[,])a.Clone();
            double[] x = (double[])b.Clone();
            for (int k = 0; k < n; k++)
            {
                int pivot = Enumerable.Range(k, n - k).OrderByDescending(i => Math.Abs(lu[i, k])).First();
                for (int j = 0; j < n; j++)
                {
                    double t = lu[k, j];
                    lu[k, j] = lu[pivot, j];
                    lu[pivot, j] = t;
                }

                double tb = x[k];
                x[k] = x[pivot];
                x[pivot] = tb;
                for (int i = k + 1; i < n; i++)
                {
                    double f = lu[i, k] / lu[k, k];
                    for (int j = k; j < n; j++)
                    {
                        lu[i, j] -= f * lu[k, j];
                    }

                    x[i] -= f * x[k];
                }
            }

            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = i + 1; j < n; j++)
                {
                    x[i] -= lu[i, j] * x[j];
                }

                x[i] /= lu[i, i];
            }

            double residual = 0, normA = 0;
            for (int i = 0; i < n; i++)
            {
                double r = -b[i], row = 0;
                for (int j = 0; j < n; j++)
                {
                    r += a[i, j] * x[j];
                    row += Math.Abs(a[i, j]);
                }

                residual = Math.Max(residual, Math.Abs(r));
                normA = Math.Max(normA, row);
            }

            return residual <= 16 * n * 2.2e-16 * (normA * x.Max(Math.Abs) + b.Max());
        }
    }
}
