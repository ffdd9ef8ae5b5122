/*
 * Solves a linear frame-and-shell model for every load case against one factored stiffness matrix.
 * Members are prepared and linked to their nodes, nodes are reordered by Rcm, and free directions
 * are numbered in that order. A first numbering is used to size the factor, and the model is
 * refused if the factor would be too large. A second, rotation-only numbering finds rotations that
 * no frame member holds, and those rotations get springs. The full system is then factored once: a
 * failed pivot is reported as a mechanism, and otherwise each case is solved, refined against its
 * own residual, and turned into member results and reactions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
///     Assembles the problem into a symmetric system and solves it.
///     Stiffnesses meet at joints, at supports, and across member ends,
///     and a loaded member only knows its solution once they do, so a load
///     on any one member can pull on all the others. Every member contributes
///     its stiffness at its nodes, each load its equivalent nodal forces; a
///     direction any member can move comes out of the one system together
///     with the whole structure's response. A direction that nothing resists
///     is a mechanism: it is named, with the members it carries, instead
///     of being given some number.
/// </summary>
public static class FrameSolver
{
    /// <summary>Largest factor, in stored entries, the solver takes on.</summary>
    public const long MaxProfile = 400000000L;

    /// <summary>
    /// Degree d of node n always sits at index n * 6 + d: d below 3 is a translation and d from 3
    /// up is a rotation, which is how Number and the mechanism probe split them.
    /// </summary>
    private static readonly string[] DofNames = { "ux", "uy", "uz", "rx", "ry", "rz" };

    /// <summary>Name of degree <paramref name="d" />.</summary>
    public static string DofName(int d) => DofNames[d];

    /// <summary>
    ///     Solves every load case of <paramref name="p" /> with one factorization.
    ///     Rotations no member stiffens are held by springs scaled to the node's
    ///     stiffest member; a remaining zero pivot is reported as a mechanism.
    /// </summary>
    public static FrameSolution Solve(FrameProblem p, FactorKind kind = FactorKind.Sparse)
    {
        // Started before any work so that SolveMs covers refused models as well as solved ones.
        Stopwatch clock = Stopwatch.StartNew();
        int nn = p.Nodes.Count;
        // Each member is prepared against the node list before any of its stiffness or length is
        // read below.
        foreach (FrameElement element in p.Elements)
        {
            element.Prepare(p.Nodes);
        }
        foreach (ShellElement shell in p.Shells)
        {
            shell.Prepare(p.Nodes);
        }
        int nb = p.Elements.Count;
        int members = nb + p.Shells.Count;

        // A node that no frame or shell reaches is later held in all six directions, so it takes
        // no equation.
        var connected = new bool[nn];
        // Adjacency is only used for the Rcm ordering, and it may hold repeats here; they are
        // removed when the order is built.
        var neighbours = new List<int>[nn];
        for (int n = 0; n < nn; n++)
        {
            neighbours[n] = new List<int>();
        }
        // Frame element indices per node, kept for naming the members a mechanism carries.
        var touching = new List<int>[nn];
        for (int n = 0; n < nn; n++)
        {
            touching[n] = new List<int>();
        }
        for (int k = 0; k < p.Elements.Count; k++)
        {
            FrameElement e = p.Elements[k];
            connected[e.I] = connected[e.J] = true;
            touching[e.I].Add(k);
            touching[e.J].Add(k);
            // A member whose two ends are the same node still touches it, but it adds no
            // neighbour.
            if (e.I != e.J)
            {
                neighbours[e.I].Add(e.J);
                neighbours[e.J].Add(e.I);
            }
        }
        var touchingShells = new List<int>[nn];
        for (int n = 0; n < nn; n++)
        {
            touchingShells[n] = new List<int>();
        }
        // Every pair of distinct nodes on a shell becomes adjacent, so a four-node shell adds
        // three neighbours to each of its corners.
        for (int k = 0; k < p.Shells.Count; k++)
        {
            int[] nodes = p.Shells[k].Nodes;
            foreach (int a in nodes)
            {
                connected[a] = true;
                touchingShells[a].Add(k);
                foreach (int b in nodes)
                {
                    if (a != b)
                    {
                        neighbours[a].Add(b);
                    }
                }
            }
        }

        // Indexed by member: frames first, then shell k at nb + k, the same order NodesOf and
        // Assemble use.
        double[][] globals = p.Elements.Select(e => e.GlobalStiffness())
            .Concat(p.Shells.Select(e => e.GlobalStiffness()))
            .ToArray();

        var held = new bool[nn * 6];
        for (int n = 0; n < nn; n++)
        {
            if (!connected[n])
            {
                for (int d = 0; d < 6; d++)
                {
                    held[n * 6 + d] = true;
                }
            }
            else
            {
                // A null entry leaves the connected node free in all six directions.
                bool[] support = p.Held[n];
                if (support != null)
                {
                    for (int d = 0; d < 6; d++)
                    {
                        held[n * 6 + d] = support[d];
                    }
                }
            }
        }

        // Per node, the stiffest attached member, used to scale springs and probe pivots. For
        // example, E = 200, I22 = 2, I33 = 5, G = 80, Jt = 3 and L = 10 give max(1000, 240) / 10 =
        // 100.
        var reference = new double[nn];
        for (int k = 0; k < p.Elements.Count; k++)
        {
            FrameElement e = p.Elements[k];
            double stiffness = Math.Max(e.E * Math.Max(e.I22, e.I33), e.G * e.Jt) / e.L;
            reference[e.I] = Math.Max(reference[e.I], stiffness);
            reference[e.J] = Math.Max(reference[e.J], stiffness);
        }
        foreach (ShellElement shell in p.Shells)
        {
            // Plate bending rigidity E t³ / (12 (1 − ν²)); E = 30000, t = 0.2 and ν = 0.2 give 240
            // / 11.52 ≈ 20.8.
            double plate = shell.E * shell.Thickness * shell.Thickness * shell.Thickness
                           / (12d * (1d - shell.Nu * shell.Nu));
            foreach (int n in shell.Nodes)
            {
                reference[n] = Math.Max(reference[n], plate);
            }
        }

        // Node order that keeps connected nodes close together, so equations that share a member
        // get nearby numbers.
        int[] order = Rcm.Order(nn, neighbours
            .Select(a => (IReadOnlyList<int>)a.Distinct().ToList())
            .ToArray());

        // Member indices at or above nb refer to shells.
        int[] NodesOf(int member)
        {
            if (member >= nb)
            {
                return p.Shells[member - nb].Nodes;
            }
            return new[] { p.Elements[member].I, p.Elements[member].J };
        }

        (int[] eqs, int count, int[] first, int[][] dofsOf, long profile) Number(Func<int, int, bool> takes)
        {
            // Equation numbers per dof, with -1 for held dofs and for dofs that the filter
            // excludes.
            var eqOf = new int[nn * 6];
            Array.Fill(eqOf, -1);
            int next = 0;
            // Numbering follows the Rcm node order, so each node's free dofs get consecutive
            // equations.
            foreach (int node in order)
            {
                for (int d = 0; d < 6; d++)
                {
                    if (!held[node * 6 + d] && takes(node, d))
                    {
                        eqOf[node * 6 + d] = next++;
                    }
                }
            }
            // firstOf[q] is the topmost row stored in column q, and it starts at the diagonal.
            var firstOf = new int[next];
            for (int q = 0; q < next; q++)
            {
                firstOf[q] = q;
            }
            var memberDofs = new int[members][];
            for (int member = 0; member < members; member++)
            {
                int[] nodes = NodesOf(member);
                var dofs = new int[6 * nodes.Length];
                for (int a = 0; a < nodes.Length; a++)
                {
                    for (int d = 0; d < 6; d++)
                    {
                        dofs[6 * a + d] = eqOf[nodes[a] * 6 + d];
                    }
                }
                memberDofs[member] = dofs;
                // A member whose dofs are all held keeps lowest at int.MaxValue, and the loop
                // below then changes nothing.
                int lowest = int.MaxValue;
                foreach (int q in dofs)
                {
                    if (q >= 0 && q < lowest)
                    {
                        lowest = q;
                    }
                }
                // Each column reaches up to the lowest equation of any member sharing it: a member
                // with equations 3, 4 and 7 sets firstOf[7] to 3 unless it is already lower.
                foreach (int q in dofs)
                {
                    if (q >= 0 && lowest < firstOf[q])
                    {
                        firstOf[q] = lowest;
                    }
                }
            }
            // Skyline size, the sum of column heights q − firstOf[q] + 1; column 7 with first row
            // 3 stores 5 entries.
            long entries = 0L;
            for (int q = 0; q < next; q++)
            {
                entries += q - firstOf[q] + 1;
            }
            return (eqOf, next, firstOf, memberDofs, entries);
        }

        // Skyline needs only the column tops, while SparseCholesky gets each member's equations
        // and the node (dof / 6) of every equation.
        ISymmetricFactor CreateFactor(int size, int[] first, int[][] dofsOf, int[] eqs)
        {
            if (kind == FactorKind.Skyline)
            {
                return new Skyline(first);
            }
            var nodeOfEq = new int[size];
            for (int dof = 0; dof < eqs.Length; dof++)
            {
                if (eqs[dof] >= 0)
                {
                    nodeOfEq[eqs[dof]] = dof / 6;
                }
            }
            return new SparseCholesky(size, dofsOf, nodeOfEq);
        }

        // Adds each member's stiffness into a new factor, or into the given one; only entries on
        // or above the diagonal are added, because the matrix is symmetric.
        ISymmetricFactor Assemble(int size, int[] first, int[][] dofsOf, int[] eqs, ISymmetricFactor structure = null)
        {
            ISymmetricFactor target = structure ?? CreateFactor(size, first, dofsOf, eqs);
            for (int member = 0; member < members; member++)
            {
                int[] dofs = dofsOf[member];
                double[] ke = globals[member];
                int width = dofs.Length;
                for (int r = 0; r < width; r++)
                {
                    if (dofs[r] < 0)
                    {
                        continue;
                    }
                    for (int s = 0; s < width; s++)
                    {
                        // dofs[r] is not negative here, so the test also skips held columns, and
                        // it skips exact zeros.
                        if (dofs[s] >= dofs[r] && ke[r * width + s] != 0d)
                        {
                            target.Add(dofs[r], dofs[s], ke[r * width + s]);
                        }
                    }
                }
            }
            return target;
        }

        // The full numbering, taking every free dof; its factor is built now so its stored size
        // can be checked before any assembly.
        var numbering = Number((_, _) => true);
        int count = numbering.count;
        ISymmetricFactor factor = CreateFactor(numbering.count, numbering.first, numbering.dofsOf, numbering.eqs);
        // The refusal is based on stored entries: the skyline profile, or whatever the sparse
        // factor reports.
        long profile = kind == FactorKind.Skyline ? numbering.profile : factor.Stored;
        if (profile > MaxProfile)
        {
            var tooLarge = new FrameSolution
            {
                Ok = false,
                Dofs = count,
                Profile = profile,
                Refused = $"The model is too large for this solver: {count} degrees of freedom, a profile of {profile:N0} entries."
            };
            tooLarge.SolveMs = clock.Elapsed.TotalMilliseconds;
            return tooLarge;
        }

        // Only rotations at nodes without shells, so that frame members alone decide which
        // rotations are unresisted.
        var rotations = Number((n, d) => d >= 3 && touchingShells[n].Count == 0);
        var springs = new Dictionary<int, double>();
        if (rotations.count > 0)
        {
            var dofOfEq = new int[rotations.count];
            for (int dof = 0; dof < nn * 6; dof++)
            {
                if (rotations.eqs[dof] >= 0)
                {
                    dofOfEq[rotations.eqs[dof]] = dof;
                }
            }
            // Each time this factor calls back for an equation, the node's reference stiffness (or
            // 1 when the node has none) is returned and recorded as a spring on that dof.
            Assemble(rotations.count, rotations.first, rotations.dofsOf, rotations.eqs).Factor(q =>
            {
                int dof = dofOfEq[q];
                double spring = reference[dof / 6] > 0d ? reference[dof / 6] : 1d;
                springs[dof] = spring;
                return spring;
            });
        }

        int[] eqs = numbering.eqs;
        // Assembles into the factor built for the size check, so its structure is reused rather
        // than created again.
        Assemble(numbering.count, numbering.first, numbering.dofsOf, numbering.eqs, factor);
        // The springs are keyed by dof, so they are moved onto the full numbering's diagonal.
        foreach ((int at, double spring) in springs)
        {
            factor.Add(eqs[at], eqs[at], spring);
        }
        // With no callback, a pivot that cannot be used makes Factor return its equation, and a
        // negative value means success.
        int failed = factor.Factor(null);
        if (failed >= 0)
        {
            // Maps the failed equation back to its dof, node and direction.
            int dof = Array.IndexOf(eqs, failed);
            int node = dof / 6;
            // The probe is a separate system assembled the same way, springs included, so that a
            // mode can be drawn from it.
            ISymmetricFactor probe = Assemble(numbering.count, numbering.first, numbering.dofsOf, numbering.eqs);
            foreach ((int at, double spring) in springs)
            {
                probe.Add(eqs[at], eqs[at], spring);
            }
            double scale = reference[node] > 0d ? reference[node] : 1d;
            // The callback puts the node's reference stiffness into any pivot that cannot be used;
            // a load of that size at the failed equation then yields the shape of the mechanism.
            probe.Factor(_ => scale);
            var mode = new double[count];
            mode[failed] = scale;
            probe.Solve(mode);
            var moves = new List<(int, double)>();
            // Only translations are measured, giving one length per connected node.
            for (int n = 0; n < nn; n++)
            {
                if (!connected[n])
                {
                    continue;
                }
                double squares = 0d;
                for (int d = 0; d < 3; d++)
                {
                    int q = eqs[n * 6 + d];
                    if (q >= 0)
                    {
                        squares += mode[q] * mode[q];
                    }
                }
                moves.Add((n, Math.Sqrt(squares)));
            }
            // Nodes moving at least half as far as the largest move are kept, largest first and at
            // most 20; with a top of 4, a node at 2.5 is kept and one at 1.9 is not.
            double top = moves.Count > 0 ? moves.Max(m => m.Item2) : 0d;
            List<int> moving = moves
                .Where(m => top > 0d && m.Item2 >= 0.5 * top)
                .OrderByDescending(m => m.Item2)
                .Select(m => m.Item1)
                .Take(20)
                .ToList();
            var refused = new FrameSolution { Ok = false, Dofs = count, Profile = profile };
            // Counts nodes, not dofs, that received a spring.
            refused.Springs = springs.Keys.Select(d => d / 6).Distinct().Count();
            // Names the failed node and direction, the frame members and shells at it, and those
            // touching the moving nodes.
            refused.Mechanism = new Mechanism(node, dof % 6, touching[node])
            {
                Moving = moving,
                MovingElements = moving.SelectMany(n => touching[n]).Distinct().ToList(),
                Shells = touchingShells[node],
                MovingShells = moving.SelectMany(n => touchingShells[n]).Distinct().ToList()
            };
            refused.SolveMs = clock.Elapsed.TotalMilliseconds;
            return refused;
        }

        var results = new List<CaseResult>();
        // Each case reuses the single factorization, so only its right-hand side and recovery are
        // computed again.
        foreach (CaseLoads loads in p.Cases)
        {
            var localLoads = new List<LocalLoad>[p.Elements.Count];
            for (int k = 0; k < localLoads.Length; k++)
            {
                localLoads[k] = new List<LocalLoad>();
            }
            foreach ((int k, SpanLoad load) in loads.Span)
            {
                localLoads[k].Add(p.Elements[k].ToLocal(load));
            }

            var peq = new double[p.Elements.Count][];
            var pc = new double[p.Elements.Count][];
            var applied = new double[nn * 6];
            foreach ((int n, Vec3 force) in loads.Nodal)
            {
                applied[n * 6] += force.X;
                applied[n * 6 + 1] += force.Y;
                applied[n * 6 + 2] += force.Z;
            }
            foreach ((int n, Vec3 moment) in loads.Moments)
            {
                applied[n * 6 + 3] += moment.X;
                applied[n * 6 + 4] += moment.Y;
                applied[n * 6 + 5] += moment.Z;
            }
            // Only nodal forces and moments, copied before member loads are added; the residual
            // and the reactions both need this part without member equivalents.
            var direct = (double[])applied.Clone();

            for (int k = 0; k < p.Elements.Count; k++)
            {
                FrameElement e = p.Elements[k];
                // Unloaded elements share one zero array for both their equivalent and condensed
                // loads.
                if (localLoads[k].Count == 0)
                {
                    peq[k] = new double[12];
                    pc[k] = peq[k];
                }
                else
                {
                    // Equivalent end loads are condensed, and the condensed forces are sent to the
                    // nodes.
                    peq[k] = e.Equivalent(localLoads[k]);
                    pc[k] = e.Condense(peq[k]);
                    double[] nodal = e.ToNodes(pc[k]);
                    for (int d = 0; d < 6; d++)
                    {
                        applied[e.I * 6 + d] += nodal[d];
                        applied[e.J * 6 + d] += nodal[6 + d];
                    }
                }
            }

            var fq = new double[p.Shells.Count][];
            Vec3 surface = Vec3.Zero;
            // Several pressures on one shell are summed into one equivalent vector.
            foreach ((int k, Vec3 pressure) in loads.Surface)
            {
                ShellElement shell = p.Shells[k];
                double[] equivalent = shell.Equivalent(pressure);
                double[] sum = fq[k];
                if (sum != null)
                {
                    for (int r = 0; r < equivalent.Length; r++)
                    {
                        sum[r] += equivalent[r];
                    }
                }
                else
                {
                    fq[k] = equivalent;
                }
                // Total surface force, pressure times area, which is later added to the case sum
                // for the balance check.
                surface += pressure * shell.Area;
            }
            for (int k = 0; k < p.Shells.Count; k++)
            {
                double[] equivalent = fq[k];
                if (equivalent == null)
                {
                    continue;
                }
                int[] nodes = p.Shells[k].Nodes;
                for (int a = 0; a < nodes.Length; a++)
                {
                    for (int d = 0; d < 6; d++)
                    {
                        applied[nodes[a] * 6 + d] += equivalent[6 * a + d];
                    }
                }
            }

            // Held dofs have no equation, so their loads are dropped from the right-hand side.
            var rhs = new double[count];
            for (int dof = 0; dof < nn * 6; dof++)
            {
                if (eqs[dof] >= 0)
                {
                    rhs[eqs[dof]] = applied[dof];
                }
            }
            // Solves in place, so rhs then holds the displacement for each equation.
            factor.Solve(rhs);
            var u = new double[nn * 6];
            for (int dof = 0; dof < nn * 6; dof++)
            {
                if (eqs[dof] >= 0)
                {
                    u[dof] = rhs[eqs[dof]];
                }
            }

            // Resisting nodal forces from the current u: member end forces with their span and
            // pressure equivalents already taken off; results are filled only when arrays are
            // passed.
            double[] Internal(ElementResult[] elementResults, ShellResult[] shellResults)
            {
                var forces = new double[nn * 6];
                for (int k = 0; k < p.Elements.Count; k++)
                {
                    FrameElement e = p.Elements[k];
                    var global = new double[12];
                    Array.Copy(u, e.I * 6, global, 0, 6);
                    Array.Copy(u, e.J * 6, global, 6, 6);
                    double[] local = e.ToLocal(global);
                    // Recover is called on each element with its own equivalent loads before its
                    // end forces are read.
                    e.Recover(local, peq[k]);
                    double[] ends = e.EndForces(local, pc[k]);
                    if (elementResults != null)
                    {
                        elementResults[k] = new ElementResult(local, ends, localLoads[k]);
                    }
                    double[] nodal = e.ToNodes(ends);
                    for (int d = 0; d < 6; d++)
                    {
                        forces[e.I * 6 + d] += nodal[d];
                        forces[e.J * 6 + d] += nodal[6 + d];
                    }
                }
                for (int k = 0; k < p.Shells.Count; k++)
                {
                    ShellElement shell = p.Shells[k];
                    int[] nodes = shell.Nodes;
                    int size = shell.Size;
                    var displacements = new double[size];
                    for (int a = 0; a < nodes.Length; a++)
                    {
                        Array.Copy(u, nodes[a] * 6, displacements, 6 * a, 6);
                    }
                    // Shell forces are ke times displacements, less the shell's equivalent
                    // pressure loads.
                    double[] ke = globals[nb + k];
                    for (int r = 0; r < size; r++)
                    {
                        double force = 0d;
                        for (int s = 0; s < size; s++)
                        {
                            force += ke[r * size + s] * displacements[s];
                        }
                        double[] equivalent = fq[k];
                        if (equivalent != null)
                        {
                            force -= equivalent[r];
                        }
                        // Entry r belongs to shell node r / 6 in direction r % 6.
                        forces[nodes[r / 6] * 6 + r % 6] += force;
                    }
                    if (shellResults != null)
                    {
                        double[] local = shell.ToLocal(displacements);
                        (ShellForces mean, ShellForces[] points) = shell.Resultants(local);
                        shellResults[k] = new ShellResult(local, mean, points);
                    }
                }
                return forces;
            }

            // Up to three passes of iterative refinement; norm covers all applied loads, member
            // equivalents included.
            double norm = Math.Sqrt(applied.Sum(x => x * x));
            double last = double.MaxValue;
            for (int pass = 0; pass < 3; pass++)
            {
                double[] resisting = Internal(null, null);
                var correction = new double[count];
                double size = 0d;
                for (int dof = 0; dof < nn * 6; dof++)
                {
                    if (eqs[dof] < 0)
                    {
                        continue;
                    }
                    // resisting already has the member equivalents taken off, so direct −
                    // resisting equals applied − K u; springs belong to K but to no member, so
                    // their force is subtracted here.
                    double residual = direct[dof] - resisting[dof]
                                      - (springs.TryGetValue(dof, out double spring) ? spring * u[dof] : 0d);
                    correction[eqs[dof]] = residual;
                    size += residual * residual;
                }
                size = Math.Sqrt(size);
                // The loop stops when the residual is negligible against the load, or when it has
                // not at least halved since the last pass; on the first pass last is MaxValue, so
                // only the first test can end it.
                if (size <= 1e-15 * norm || size >= 0.5 * last)
                {
                    break;
                }
                last = size;
                factor.Solve(correction);
                for (int dof = 0; dof < nn * 6; dof++)
                {
                    if (eqs[dof] >= 0)
                    {
                        u[dof] += correction[eqs[dof]];
                    }
                }
            }

            var elementResults = new ElementResult[p.Elements.Count];
            var shellResults = new ShellResult[p.Shells.Count];
            // The final pass over u fills the element and shell results and gives the forces for
            // the reactions.
            double[] resisted = Internal(elementResults, shellResults);

            var reactions = new Dictionary<int, double[]>();
            Vec3 reacted = Vec3.Zero;
            for (int n = 0; n < nn; n++)
            {
                // A connected node with no held direction is skipped, and so is an unconnected
                // node with no support entry.
                if (connected[n] ? !Enumerable.Range(0, 6).Any(d => held[n * 6 + d]) : p.Held[n] == null)
                {
                    continue;
                }
                var reaction = new double[6];
                for (int d = 0; d < 6; d++)
                {
                    if (held[n * 6 + d])
                    {
                        // At a held dof, the reaction is the resisting force less the direct load
                        // there; an unconnected node resists nothing, so its reaction is just
                        // minus its direct load.
                        reaction[d] = resisted[n * 6 + d] - direct[n * 6 + d];
                    }
                }
                // An unconnected node is reported only when it carries a nonzero reaction.
                if (connected[n] || !reaction.All(x => x == 0d))
                {
                    reactions[n] = reaction;
                    reacted += new Vec3(reaction[0], reaction[1], reaction[2]);
                }
            }
            Vec3 total = loads.Sum + surface;
            double magnitude = total.Length;
            // Relative force imbalance: loads (0, 0, −10) and reactions (0, 0, 9.99) give 0.01 /
            // 10 = 0.001; a load total below 1e-9 divides by 1 instead.
            double balance = (total + reacted).Length / (magnitude > 1e-09 ? magnitude : 1d);
            results.Add(new CaseResult
            {
                Id = loads.Id,
                U = u,
                Reactions = reactions,
                Elements = elementResults,
                Shells = shellResults,
                SumLoads = total,
                SumReactions = reacted,
                Balance = balance
            });
        }

        // Reached only when the factor succeeded, so each load case has a result here.
        var solution = new FrameSolution { Ok = true, Dofs = count, Profile = profile };
        solution.Springs = springs.Keys.Select(d => d / 6).Distinct().Count();
        solution.Cases = results;
        solution.SolveMs = clock.Elapsed.TotalMilliseconds;
        return solution;
    }
}
