// Stand-in for the optimisation libraries that are not served: DotNumerics.Optimization (bounded
// Nelder-Mead simplex and a bounded truncated-Newton minimiser), Cureos.Numerics (the IPOPT
// algorithm mode) and the host's IPOPTSolver wrapper, which here minimises with the simplex.
using System;
using System.Linq;

namespace DotNumerics.Optimization
{
    /// <summary>
    /// Supplies bounded minimisers that take a function of a point and return the best point found,
    /// with every trial point clamped into its variable's bounds. The simplex restarts around its
    /// best point while a restart still improves it. The truncated-Newton method takes
    /// conjugate-gradient steps from a gradient delegate and halves each step until the value
    /// falls. Both stop at a function-evaluation budget, or when the spread of values or the latest
    /// gain drops below the tolerance. FindRoots only wraps the simplex, passing maxIterations on
    /// as that evaluation budget and returning a minimiser of f.
    /// </summary>
    public delegate double OptMultivariateFunction(double[] x);

    public delegate double[] OptMultivariateGradient(double[] x);

    public class OptBoundVariable
    {
        public double InitialGuess, LowerBound, UpperBound;

        public OptBoundVariable(double initialGuess, double lowerBound, double upperBound)
        {
            InitialGuess = initialGuess;
            LowerBound = lowerBound;
            UpperBound = upperBound;
        }

        internal static double[] Clamp(double[] x, OptBoundVariable[] v) =>
            x.Select((xi, i) => Math.Min(Math.Max(xi, v[i].LowerBound), v[i].UpperBound)).ToArray();
    }

    /// <summary>Nelder-Mead simplex inside the bounds; stops when the spread of the values falls below Tolerance squared or at MaxFunEvaluations.</summary>
    public class Simplex
    {
        public int MaxFunEvaluations = 1000;
        public double Tolerance = 1e-6;

        public double[] ComputeMin(OptMultivariateFunction function, OptBoundVariable[] variables)
        {
            int n = variables.Length, evals = 0;
            Func<double[], double> f = x => { evals++; return function(x); };
            Func<double[], double[], double, double[]> along = (a, b, t) => OptBoundVariable.Clamp(a.Select((ai, k) => ai + t * (b[k] - ai)).ToArray(), variables);
            var best = OptBoundVariable.Clamp(variables.Select(v => v.InitialGuess).ToArray(), variables);
            double fbest = f(best);
            // A simplex that collapses early is started again around its best point while that helps.
            for (int restart = 0; restart < 10 && n > 0 && evals < MaxFunEvaluations; restart++)
            {
                var pts = new double[n + 1][];
                pts[0] = best;
                for (int i = 0; i < n; i++)
                {
                    pts[i + 1] = (double[])best.Clone();
                    double step = 0.25 * (variables[i].UpperBound - variables[i].LowerBound);
                    pts[i + 1][i] += best[i] + step <= variables[i].UpperBound ? step : -step;
                }
                var fv = new[] { fbest }.Concat(pts.Skip(1).Select(f)).ToArray();
                while (evals < MaxFunEvaluations)
                {
                    var order = Enumerable.Range(0, n + 1).OrderBy(i => fv[i]).ToArray();
                    pts = order.Select(i => pts[i]).ToArray();
                    fv = order.Select(i => fv[i]).ToArray();
                    if (fv[n] - fv[0] <= Tolerance * Tolerance) break;
                    var c = Enumerable.Range(0, n).Select(k => pts.Take(n).Average(p => p[k])).ToArray();
                    var xr = along(pts[n], c, 2);
                    double fr = f(xr);
                    if (fr < fv[0])
                    {
                        var xe = along(pts[n], c, 3);
                        double fe = f(xe);
                        if (fe < fr) { pts[n] = xe; fv[n] = fe; } else { pts[n] = xr; fv[n] = fr; }
                    }
                    else if (fr < fv[n - 1]) { pts[n] = xr; fv[n] = fr; }
                    else
                    {
                        var xc = along(pts[n], c, fr < fv[n] ? 1.5 : 0.5);
                        double fc = f(xc);
                        if (fc < Math.Min(fr, fv[n])) { pts[n] = xc; fv[n] = fc; }
                        else
                            for (int i = 1; i <= n; i++) { pts[i] = along(pts[0], pts[i], 0.5); fv[i] = f(pts[i]); }
                    }
                }
                int ib = Array.IndexOf(fv, fv.Min());
                bool better = fbest - fv[ib] > Tolerance * Tolerance;
                best = pts[ib];
                fbest = fv[ib];
                if (!better && restart > 0) break;
            }
            return best;
        }
    }

    /// <summary>Bounded truncated Newton: conjugate-gradient steps on finite-difference Hessian products, each step capped at MaximunStep.</summary>
    public class TruncatedNewton
    {
        public int MaxFunEvaluations = 1000;
        public double Tolerance = 1e-6;
        public double MaximunStep = 1;

        public double[] ComputeMin(OptMultivariateFunction function, OptMultivariateGradient gradient, OptBoundVariable[] variables)
        {
            int n = variables.Length, evals = 1;
            var x = OptBoundVariable.Clamp(variables.Select(v => v.InitialGuess).ToArray(), variables);
            double fx = function(x);
            Func<double[], double[], double> dot = (a, b) => a.Select((ai, i) => ai * b[i]).Sum();
            while (evals < MaxFunEvaluations && n > 0)
            {
                var g = gradient(x);
                // Variables held at a bound by the gradient stay out of the step.
                for (int i = 0; i < n; i++)
                    if (x[i] <= variables[i].LowerBound && g[i] > 0 || x[i] >= variables[i].UpperBound && g[i] < 0) g[i] = 0;
                evals += 2 * n;
                if (dot(g, g) == 0) break;
                double[] d = new double[n], r = g.Select(v => -v).ToArray(), p = (double[])r.Clone();
                for (int k = 0; k < n; k++)
                {
                    const double eps = 1e-4;
                    var gp = gradient(x.Select((xi, i) => xi + eps * p[i]).ToArray());
                    evals += 2 * n;
                    var hp = gp.Select((v, i) => (v - g[i]) / eps).ToArray();
                    double php = dot(p, hp), rr = dot(r, r);
                    if (php <= 0) break;
                    double alpha = rr / php;
                    d = d.Select((di, i) => di + alpha * p[i]).ToArray();
                    r = r.Select((ri, i) => ri - alpha * hp[i]).ToArray();
                    if (Math.Sqrt(dot(r, r)) < 0.1 * Math.Sqrt(dot(g, g))) break;
                    double beta = dot(r, r) / rr;
                    p = r.Select((ri, i) => ri + beta * p[i]).ToArray();
                }
                if (dot(d, g) >= 0) d = g.Select(v => -v).ToArray();
                double scale = Math.Min(1, MaximunStep / d.Max(Math.Abs));
                double t = scale, fnew = fx;
                double[] xnew = x;
                for (int ls = 0; ls < 20; ls++, t /= 2)
                {
                    xnew = OptBoundVariable.Clamp(x.Select((xi, i) => xi + t * d[i]).ToArray(), variables);
                    fnew = function(xnew);
                    evals++;
                    if (fnew < fx) break;
                }
                if (fnew >= fx) break;
                bool done = fx - fnew <= Tolerance * (Math.Abs(fnew) + Tolerance);
                x = xnew;
                fx = fnew;
                if (done) break;
            }
            return x;
        }
    }
}

namespace Cureos.Numerics
{
    public enum IpoptAlgorithmMode { RegularMode, RestorationPhaseMode }
}

namespace WELNOLIO.MathOps.MathEx.Optimization
{
    public static class IPOPTSolver
    {
        /// <summary>Minimises f inside the bounds from x0 and returns the best point.</summary>
        public static double[] FindRoots(Func<double[], double> f, double[] x0, int maxIterations, double tolerance, double[] lower, double[] upper)
        {
            var vars = x0.Select((x, i) => new DotNumerics.Optimization.OptBoundVariable(x, lower[i], upper[i])).ToArray();
            return new DotNumerics.Optimization.Simplex { MaxFunEvaluations = maxIterations, Tolerance = tolerance }.ComputeMin(x => f(x), vars);
        }
    }
}
