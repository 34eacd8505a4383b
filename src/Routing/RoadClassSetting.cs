using System;

namespace Routing
{
    internal struct RoadClassSetting
    {
    }
}
