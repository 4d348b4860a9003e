// STAND-IN: this is not the benchmark program that the client library's BenchmarkLibrary (BravaRexCoreClient)
// launches, which cannot be had here. It keeps the contract BenchmarkLibrary uses with it:
//   Benchmark.exe "<output file>"   (started through IProcessLaunchLibrary)
//   output file, benchmark_output.txt in the XTU temp folder: one line per pass done, the percent
//     done so far, then a last line "SCORE <n>" once every pass is done and checked; a run whose
//     passes disagree writes no score and ends with exit code 1. A program ended early (a stopped
//     run) writes no score.
// The work is fixed: each pass draws the same Mandelbrot image in bands spread over every logical
// processor and counts the iterations; the score is the millions of iterations done per second.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Benchmark
{
    static class Program
    {
        const int Passes = 20;
        const int Width = 480;
        const int Height = 360;
        const int MaxIterations = 1000;

        static int Main(string[] args)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long total = 0, first = 0;
            for (int pass = 1; pass <= Passes; pass++)
            {
                long iterations = 0;
                Parallel.For(0, Height, row => Interlocked.Add(ref iterations, Row(row)));
                if (pass == 1)
                {
                    first = iterations;
                }
                else if (iterations != first)
                {
                    return 1;
                }

                total += iterations;
                File.AppendAllText(args[0], (pass * 100 / Passes) + Environment.NewLine);
            }

            File.AppendAllText(args[0], "SCORE " + Math.Round(total / watch.Elapsed.TotalMilliseconds / 1000) + Environment.NewLine);
            return 0;
        }

        /// <summary>
        /// The iterations spent on one row of the image (x from -2 to 1, y from -1.2 to 1.2).
        /// </summary>
        static long Row(int row)
        {
            long count = 0;
            double y0 = -1.2 + 2.4 * row / Height;
            for (int column = 0; column < Width; column++)
            {
                double x0 = -2 + 3.0 * column / Width, x = 0, y = 0;
                int i = 0;
                while (i < MaxIterations && x * x + y * y <= 4)
                {
                    double t = x * x - y * y + x0;
                    y = 2 * x * y + y0;
                    x = t;
                    i++;
                }

                count += i;
            }

            return count;
        }
    }
}
