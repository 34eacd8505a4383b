using System;

namespace Routing
{
    /// <summary>
    /// What the options' ResultHandler sees for one link the search is about to use: the link
    /// it comes from (-1 at a start), the node it leaves, the link and its cost so far (0 in the
    /// passability check). The handler may add to the cost or block the link. The search reuses
    /// one instance, so a handler must not keep it.
    /// </summary>
    internal class RouteResult
    {
        public App.Routing.FleetRouteCalculator Calculator { get; private set; }
        public int PreviousLink { get; private set; }
        public int Node { get; private set; }
        public int Link { get; private set; }
        public double Cost { get; private set; }
        public double ExtraCost { get; set; }
        public bool Blocked { get; set; }

        public void Prepare(App.Routing.FleetRouteCalculator calculator, int previousLink, int node, int link, double cost)
        {
            Calculator = calculator;
            PreviousLink = previousLink;
            Node = node;
            Link = link;
            Cost = cost;
            ExtraCost = 0d;
            Blocked = false;
        }

        public double GetExtraCost()
        {
            return ExtraCost;
        }

        public bool IsBlocked()
        {
            return Blocked;
        }
    }
}
