/*
 * Holds the settings for one route computation and gives them value semantics and persistence:
 * switches and limits, a cost model, constraints, schedule penalties, three arrays of road-class
 * settings, road modifications and five callback delegates. Equals compares this state field by
 * field, and ComputeFingerprint folds it into one double that GetHashCode reduces to an int. Clone
 * builds a fresh instance through the default constructor, copies the settings and clones the
 * owned objects. Save and Load go through the reflection-based WriteValue and ReadValue, which
 * write fields rather than properties. The live road-modification collection isn't written, so
 * Save first flattens it into singleRoadModifications and Load needs a RoadGraph to rebuild it.
 */
namespace Routing
{
	internal class RouteOptions
	{
		/// <summary>
		/// The five handler fields are NonSerialized and delegate-typed, so SavedFields skips them
		/// and a loaded instance has them all null. Equals compares them with the delegate equality
		/// operator, and Clone shares the same delegate instances.
		/// </summary>
		[System.NonSerialized]
		private RouteOptions.CostFunction costHandler;

		[System.NonSerialized]
		private RouteOptions.LookupFunction lookupHandler;

		[System.NonSerialized]
		private RouteOptions.AssignAction assignHandler;

		[System.NonSerialized]
		private RouteOptions.ChangeAction changeHandler;

		[System.NonSerialized]
		private RouteOptions.ResultAction resultHandler;

		/// <summary>
		/// Kept in [0, 1] by SetTolerance, with a constructor default of 0.8. ComputeSpreadFactor
		/// and ComputeToleranceCurve both derive their results from it.
		/// </summary>
		private double tolerance;

		private CostModel costModel;

		private ComputeMode routeKind;

		/// <summary>
		/// Written through SetOffset, which caps it at 1e150. The constructor stores 1e100.
		/// </summary>
		private double offset;

		private double maxSearchRadius;

		/// <summary>
		/// extraClassSettings and customClassSettings are indexed 0..31 and grown to 32 slots by
		/// SetClassSetting. baseRoadSettings is indexed by BaseRoadType and grown to NrRoadTypes
		/// slots by SetBaseRoad. All three stay null until one of those calls or a setter assigns
		/// them.
		/// </summary>
		private RoadClassSetting[] extraClassSettings;

		private RoadClassSetting[] customClassSettings;

		private RoadClassSetting[] baseRoadSettings;

		private bool allowUturns;

		private bool optimized;

		private bool optimizeRoute;

		private bool includeGeometry;

		private bool allowUnpaved;

		private bool roundTrip;

		private bool allowTurns;

		private bool avoidTolls;

		private bool avoidFerries;

		private bool useTraffic;

		private bool enableCaching;

		private bool logSearch;

		private RenroRo.Network.DistanceMatrixAccuracy matrixAccuracy;

		/// <summary>
		/// Returned by DefaultProfile when set. Equals compares it through IsEqual, and
		/// ComputeFingerprint reads its cost per distance, cost per hour and distance unit.
		/// </summary>
		private Routing.CostFunction constraints;

		private ushort maxStops;

		private ushort priority;

		private SolverOptions distanceLimit;

		private RenroRo.Network.Vehicles vehicleType;

		private RouteSchedule penalties;

		/// <summary>
		/// The live modification collection. Being NonSerialized, it is not written by Save, which
		/// copies it into singleRoadModifications; Load rebuilds it from that array against a
		/// RoadGraph.
		/// </summary>
		[System.NonSerialized]
		private LinkCollection roadModifications;

		/// <summary>
		/// Serializable mirror of roadModifications, refreshed by Save just before writing. Equals,
		/// Clone and ComputeFingerprint do not read it.
		/// </summary>
		private LinkData[] singleRoadModifications;

		/// <summary>
		/// Sets the defaults that the other constructors, Clone and ReadValue start from. The
		/// arrays, cost model, constraints and road modifications are left null.
		/// </summary>
		public RouteOptions()
		{
			this.tolerance = 0.8;
			this.routeKind = ComputeMode.Fastest;
			this.optimizeRoute = true;
			this.includeGeometry = true;
			this.allowUnpaved = false;
			// Goes through SetOffset so the 1e150 cap applies; 1e100 is below it and is stored
			// unchanged.
			this.SetOffset(1e+100);
			this.allowUturns = false;
			this.matrixAccuracy = RenroRo.Network.DistanceMatrixAccuracy.Accurate;
			this.optimized = false;
			this.roundTrip = false;
			this.avoidTolls = false;
			this.avoidFerries = false;
			this.maxStops = 0;
			this.distanceLimit = SolverOptions.All;
			this.allowTurns = true;
			this.maxSearchRadius = -1d;

			this.priority = 0;
			this.vehicleType = RenroRo.Network.Vehicles.Car;

			this.useTraffic = false;
			this.penalties = null;
			this.enableCaching = true;
			this.logSearch = false;
		}

		public override bool Equals(object obj)
		{
			// The is test also accepts subclasses of RouteOptions; null or any other type is
			// unequal.
			if (obj == null || !(obj is RouteOptions))
			{
				return false;
			}

			RouteOptions other = (RouteOptions)obj;
			// The same reference is equal without comparing any fields.
			if ((object)other == (object)this)
			{
				return true;
			}

			// Equal only if both cost models are null, or if this one's Equals accepts the other.
			if (this.costModel == null != (other.costModel == null) || (this.costModel != null && !this.costModel.Equals(other.costModel)))
			{
				return false;
			}

			// Scalars and enums compare with !=, and doubles compare exactly. Handlers compare by
			// delegate equality, which matches on target and method, so two delegates made
			// separately from the same method and target count as equal.
			if (other.routeKind != this.routeKind || other.vehicleType != this.vehicleType || other.tolerance != this.tolerance ||
			    other.includeGeometry != this.includeGeometry || other.optimizeRoute != this.optimizeRoute || other.allowUnpaved != this.allowUnpaved ||
			    other.costHandler != this.costHandler || other.allowTurns != this.allowTurns ||
			    other.matrixAccuracy != this.matrixAccuracy ||
			    other.offset != this.offset || other.allowUturns != this.allowUturns || other.optimized != this.optimized || other.roundTrip != this.roundTrip || other.maxStops != this.maxStops ||
			    other.distanceLimit != this.distanceLimit || other.maxSearchRadius != this.maxSearchRadius || other.priority != this.priority || other.avoidTolls != this.avoidTolls ||
			    other.avoidFerries != this.avoidFerries || other.useTraffic != this.useTraffic || other.enableCaching != this.enableCaching || other.logSearch != this.logSearch ||
			    other.lookupHandler != this.lookupHandler || other.assignHandler != this.assignHandler || other.changeHandler != this.changeHandler ||
			    other.resultHandler != this.resultHandler)
			{
				return false;
			}

			if (this.penalties == null != (other.penalties == null))
			{
				return false;
			}

			if (this.penalties != null && this.penalties.Equals(other.penalties) == false)
			{
				return false;
			}

			// Null parity is checked for all three arrays first, so the element loops below can
			// index other's arrays whenever this one's are non-null. A null array and an empty one
			// are unequal.
			if (this.customClassSettings == null != (other.customClassSettings == null) || this.extraClassSettings == null != (other.extraClassSettings == null) ||
			    this.baseRoadSettings == null != (other.baseRoadSettings == null))
			{
				return false;
			}


			if (this.GetConstraints() == null != (other.GetConstraints() == null))
			{
				return false;
			}


			// other.constraints is read directly, which is the same value GetConstraints returns.
			if (this.GetConstraints() != null && this.GetConstraints().IsEqual(other.constraints) == false)
			{
				return false;
			}

			// Arrays are compared slot by slot in order, so the same settings at different indices
			// are unequal.
			if (this.baseRoadSettings != null)
			{
				if (other.baseRoadSettings.Length != this.baseRoadSettings.Length)
				{
					return false;
				}

				for (int i = 0; i < this.baseRoadSettings.Length; i++)
				{
					if (this.baseRoadSettings[i].Equals(other.baseRoadSettings[i]) == false)
					{
						return false;
					}
				}
			}

			if (this.customClassSettings != null)
			{
				if (other.customClassSettings.Length != this.customClassSettings.Length)
				{
					return false;
				}

				for (int j = 0; j < this.customClassSettings.Length; j++)
				{
					if (this.customClassSettings[j].Equals(other.customClassSettings[j]) == false)
					{
						return false;
					}
				}
			}

			if (this.extraClassSettings != null)
			{
				if (other.extraClassSettings.Length != this.extraClassSettings.Length)
				{
					return false;
				}

				for (int k = 0; k < this.extraClassSettings.Length; k++)
				{
					if (this.extraClassSettings[k].Equals(other.extraClassSettings[k]) == false)
					{
						return false;
					}
				}
			}


			// Road modifications compare by count and then by position, so this comparison is also
			// order-sensitive.
			if (this.roadModifications == null != (other.roadModifications == null))
			{
				return false;
			}

			if (this.roadModifications != null)
			{
				if (this.roadModifications.Count != other.roadModifications.Count)
				{
					return false;
				}

				for (int m = 0; m < this.roadModifications.Count; m++)
				{
					if (this.roadModifications[m].Equals(other.roadModifications[m]) == false)
					{
						return false;
					}
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			// The double fingerprint is reduced with % int.MaxValue, which keeps its sign and
			// leaves a magnitude below int.MaxValue, so for a finite fingerprint the cast cannot
			// overflow. For example, 5e9 gives 5e9 − 2 × 2147483647 = 705032706.
			return (int)(this.ComputeFingerprint() % int.MaxValue);
		}

		/// <summary>
		/// Starts from the default constructor and overwrites each setting. Owned objects are
		/// copied through their own Clone methods rather than shared. singleRoadModifications is
		/// not carried over; it is rebuilt on the next Save.
		/// </summary>
		public RouteOptions Clone()
		{
			RouteOptions copy = new RouteOptions();
			copy.includeGeometry = this.includeGeometry;
			copy.optimizeRoute = this.optimizeRoute;
			copy.allowUnpaved = this.allowUnpaved;
			copy.allowUturns = this.allowUturns;
			// Delegates are shared by reference.
			copy.costHandler = this.costHandler;
			copy.lookupHandler = this.lookupHandler;
			copy.assignHandler = this.assignHandler;
			copy.changeHandler = this.changeHandler;
			copy.resultHandler = this.resultHandler;
			copy.tolerance = this.tolerance;
			copy.routeKind = this.routeKind;
			copy.matrixAccuracy = this.matrixAccuracy;
			copy.optimized = this.optimized;
			copy.offset = this.offset;
			copy.roundTrip = this.roundTrip;
			copy.maxStops = this.maxStops;
			copy.distanceLimit = this.distanceLimit;
			copy.allowTurns = this.allowTurns;
			copy.maxSearchRadius = this.maxSearchRadius;
			copy.priority = this.priority;
			copy.vehicleType = this.vehicleType;
			copy.avoidTolls = this.avoidTolls;
			copy.avoidFerries = this.avoidFerries;
			copy.useTraffic = this.useTraffic;
			copy.enableCaching = this.enableCaching;
			copy.logSearch = this.logSearch;
			if (this.RoadModifications != null)
			{
				copy.RoadModifications = this.RoadModifications.Clone();
			}

			if (this.penalties != null)
			{
				copy.penalties = this.penalties.Clone();
			}

			if (this.costModel != null)
			{
				copy.costModel = this.costModel.Clone();
			}

			if (this.constraints != null)
			{
				copy.constraints = this.constraints.Clone();
			}

			// The copy's arrays are null from the constructor, and each is passed by ref so Copy
			// can assign the copy's field.
			if (this.baseRoadSettings != null)
			{
				RenroRo.Shared.ArrayMethods.Copy<RoadClassSetting>(this.baseRoadSettings, ref copy.baseRoadSettings);
			}

			if (this.extraClassSettings != null)
			{
				RenroRo.Shared.ArrayMethods.Copy<RoadClassSetting>(this.extraClassSettings, ref copy.extraClassSettings);
			}

			if (this.customClassSettings != null)
			{
				RenroRo.Shared.ArrayMethods.Copy<RoadClassSetting>(this.customClassSettings, ref copy.customClassSettings);
			}

			return copy;
		}


		/// <summary>
		/// Advances the running weight by a fixed ratio and returns the new value. Each call in
		/// ComputeFingerprint consumes one step, so a term's weight depends on how many calls came
		/// before it. Starting from 1.0, the first call returns 1.0415926535897931 and the second
		/// about 1.0849.
		/// </summary>
		private double NextFactor(ref double factor)
		{
			factor = factor * 1.0415926535897931;
			return factor;
		}


		/// <summary>
		/// Takes one step per flag, and after each step adds a small fixed bump for a true flag.
		/// Later steps scale that bump along with the rest, so the result depends on which flags
		/// are set and at which positions. From 1.0, {true} gives about 1.04292 and {false} gives
		/// 1.04159.
		/// </summary>
		private double NextFactor(ref double factor, params bool[] boolVals)
		{
			for (int i = 0; i < boolVals.Length; i++)
			{
				factor = factor * 1.0415926535897931;
				if (boolVals[i])
				{
					factor += 0.0013287129755999581;
				}
			}

			return factor;
		}


		/// <summary>
		/// Sums terms of the form value × weight, where each weight is the running factor advanced
		/// by NextFactor in C#'s left-to-right evaluation order. Inserting, removing or reordering
		/// a term changes the weight of every later term, and so the result for all inputs. Nested
		/// objects add their own fingerprint or score, unweighted.
		/// </summary>
		public double ComputeFingerprint()
		{
			double fingerprint = 0.0;
			double factor = 1.0;
			if (this.costModel != null)
			{
				fingerprint += this.costModel.ComputeFingerprint();
			}

			// The returned weight itself is added, carrying 16 flags, including whether four of
			// the handlers are set; resultHandler does not enter.
			fingerprint += this.NextFactor(ref factor, new bool[]
			{
				this.allowUturns, this.optimized, this.optimizeRoute, this.includeGeometry, this.allowUnpaved, this.roundTrip, this.avoidTolls, this.avoidFerries, this.allowTurns, this.useTraffic,
				this.enableCaching, this.logSearch,
				this.costHandler != null, this.lookupHandler != null, this.assignHandler != null, this.changeHandler != null
			});
			// Enums enter as their integer values.
			fingerprint += this.tolerance * this.NextFactor(ref factor) + (int)this.routeKind * this.NextFactor(ref factor) +
			       (int)this.matrixAccuracy * this.NextFactor(ref factor);
			if (this.penalties != null)
			{
				fingerprint += this.penalties.WeightedScore();
			}

			if (this.constraints != null)
			{
				// These three steps are taken only when constraints is set, so every later term's
				// weight differs between options with and without constraints.
				fingerprint += this.constraints.GetCostPerDistance() * this.NextFactor(ref factor) + this.constraints.GetCostPerHour() * this.NextFactor(ref factor) +
				       (int)this.constraints.GetDistanceUnit() * this.NextFactor(ref factor);
			}

			fingerprint += this.maxStops * this.NextFactor(ref factor) + (int)this.distanceLimit * this.NextFactor(ref factor) +
			       this.maxSearchRadius * this.NextFactor(ref factor) + this.priority * this.NextFactor(ref factor) + this.offset * this.NextFactor(ref factor);
			fingerprint += (byte)this.vehicleType * this.NextFactor(ref factor);
			// A null array and an empty one both skip this block and hash the same, although
			// Equals tells them apart. A non-empty array adds its length and then three weighted
			// values per slot.
			if (this.baseRoadSettings != null && this.baseRoadSettings.Length != 0)
			{
				fingerprint += this.baseRoadSettings.Length * this.NextFactor(ref factor);
				for (int i = 0; i < this.baseRoadSettings.Length; i++)
				{
					fingerprint += (int)this.baseRoadSettings[i].GetOrientation() * this.NextFactor(ref factor);
					fingerprint += this.baseRoadSettings[i].GetLimit() * this.NextFactor(ref factor) +
					       this.baseRoadSettings[i].GetFactor() * this.NextFactor(ref factor);
				}
			}

			if (this.extraClassSettings != null && this.extraClassSettings.Length != 0)
			{
				fingerprint += this.extraClassSettings.Length * this.NextFactor(ref factor);
				for (int j = 0; j < this.extraClassSettings.Length; j++)
				{
					fingerprint += (int)this.extraClassSettings[j].GetOrientation() * this.NextFactor(ref factor);
					fingerprint += this.extraClassSettings[j].GetLimit() * this.NextFactor(ref factor) +
					       this.extraClassSettings[j].GetFactor() * this.NextFactor(ref factor);
				}
			}

			if (this.customClassSettings != null && this.customClassSettings.Length != 0)
			{
				fingerprint += this.customClassSettings.Length * this.NextFactor(ref factor);
				for (int k = 0; k < this.customClassSettings.Length; k++)
				{
					fingerprint += (int)this.customClassSettings[k].GetOrientation() * this.NextFactor(ref factor);
					fingerprint += this.customClassSettings[k].GetLimit() * this.NextFactor(ref factor) +
					       this.customClassSettings[k].GetFactor() * this.NextFactor(ref factor);
				}
			}

			// Each record adds its weight, link id and state in enumeration order, taking three
			// steps per record.
			if (this.roadModifications != null)
			{
				foreach (LinkRecord current in this.roadModifications)
				{
					fingerprint += current.GetWeight() * this.NextFactor(ref factor) + current.GetLinkId() * this.NextFactor(ref factor) +
					       (byte)current.GetState() * this.NextFactor(ref factor);
				}
			}

			return fingerprint;
		}

		/// <summary>
		/// Each convenience constructor first runs the default one, then applies its arguments
		/// through the setters.
		/// </summary>
		public RouteOptions(ComputeMode routeKind) : this()
		{
			this.SetRouteKind(routeKind);
		}

		public RouteOptions(double tolerance) : this()
		{
			// Goes through SetTolerance, so a value outside [0, 1] throws here.
			this.SetTolerance(tolerance);
		}

		public RouteOptions(ComputeMode routeKind, double tolerance) : this()
		{
			this.SetRouteKind(routeKind);
			this.SetTolerance(tolerance);
		}

		public RouteOptions(ComputeMode routeKind, double tolerance, CostModel costModel) : this()
		{
			this.SetRouteKind(routeKind);
			this.SetTolerance(tolerance);
			// The given cost model instance is stored as is, not cloned.
			this.costModel = costModel;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public CostModel GetCostModel()
		{
			return this.costModel;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetCostModel(CostModel value)
		{
			this.costModel = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public RenroRo.Network.Vehicles GetVehicleType()
		{
			return this.vehicleType;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetVehicleType(RenroRo.Network.Vehicles value)
		{
			this.vehicleType = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public RenroRo.Network.DistanceMatrixAccuracy GetMatrixAccuracy()
		{
			return this.matrixAccuracy;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetMatrixAccuracy(RenroRo.Network.DistanceMatrixAccuracy value)
		{
			this.matrixAccuracy = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetAvoidTolls()
		{
			return this.avoidTolls;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetAvoidTolls(bool value)
		{
			this.avoidTolls = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetAvoidFerries()
		{
			return this.avoidFerries;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetAvoidFerries(bool value)
		{
			this.avoidFerries = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetAllowUturns()
		{
			return this.allowUturns;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetAllowUturns(bool value)
		{
			this.allowUturns = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetAllowUnpaved()
		{
			return this.allowUnpaved;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetAllowUnpaved(bool value)
		{
			this.allowUnpaved = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetUseTraffic()
		{
			return this.useTraffic;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetUseTraffic(bool value)
		{
			this.useTraffic = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetIncludeGeometry()
		{
			return this.includeGeometry;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetIncludeGeometry(bool value)
		{
			this.includeGeometry = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public double GetMaxSearchRadius()
		{
			return this.maxSearchRadius;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetMaxSearchRadius(double value)
		{
			this.maxSearchRadius = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public ushort GetPriority()
		{
			return this.priority;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetPriority(ushort value)
		{
			this.priority = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetOptimizeRoute()
		{
			return this.optimizeRoute;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetOptimizeRoute(bool value)
		{
			this.optimizeRoute = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetRoundTrip()
		{
			return this.roundTrip;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetRoundTrip(bool value)
		{
			this.roundTrip = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public SolverOptions GetDistanceLimit()
		{
			return this.distanceLimit;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetDistanceLimit(SolverOptions value)
		{
			this.distanceLimit = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetAllowTurns()
		{
			return this.allowTurns;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetAllowTurns(bool value)
		{
			this.allowTurns = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public ushort GetMaxStops()
		{
			return this.maxStops;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetMaxStops(ushort value)
		{
			this.maxStops = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public RouteSchedule GetPenalties()
		{
			return this.penalties;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetPenalties(RouteSchedule value)
		{
			this.penalties = value;
		}


		/// <summary>
		/// Returns the stored array itself, so element changes made by the caller act on these
		/// options.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public RoadClassSetting[] GetBaseRoadSettings()
		{
			return this.baseRoadSettings;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetBaseRoadSettings(RoadClassSetting[] value)
		{
			// Keeps the caller's array. SetBaseRoad writes into it in place unless it is shorter
			// than NrRoadTypes; in that case Array.Resize swaps in a new array and the caller's
			// array stops being used.
			this.baseRoadSettings = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public RoadClassSetting[] GetCustomClassSettings()
		{
			return this.customClassSettings;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetCustomClassSettings(RoadClassSetting[] value)
		{
			this.customClassSettings = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public RoadClassSetting[] GetExtraClassSettings()
		{
			return this.extraClassSettings;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetExtraClassSettings(RoadClassSetting[] value)
		{
			this.extraClassSettings = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public Routing.CostFunction GetConstraints()
		{
			return this.constraints;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetConstraints(Routing.CostFunction value)
		{
			this.constraints = value;
		}

		[System.Xml.Serialization.XmlIgnore]
		public RouteOptions.ResultAction ResultHandler
		{
			get
			{
				return this.resultHandler;
			}

			set
			{
				this.resultHandler = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public RouteOptions.CostFunction CostHandler
		{
			get
			{
				return this.costHandler;
			}

			set
			{
				this.costHandler = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public RouteOptions.LookupFunction LookupHandler
		{
			get
			{
				return this.lookupHandler;
			}

			set
			{
				this.lookupHandler = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public RouteOptions.AssignAction AssignHandler
		{
			get
			{
				return this.assignHandler;
			}

			set
			{
				this.assignHandler = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public RouteOptions.ChangeAction ChangeHandler
		{
			get
			{
				return this.changeHandler;
			}

			set
			{
				this.changeHandler = value;
			}
		}


		[System.Runtime.CompilerServices.SpecialName]
		public ComputeMode GetRouteKind()
		{
			return this.routeKind;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetRouteKind(ComputeMode value)
		{
			this.routeKind = value;
		}

		[System.Xml.Serialization.XmlIgnore]
		public LinkCollection RoadModifications
		{
			get
			{
				return this.roadModifications;
			}

			set
			{
				this.roadModifications = value;
			}
		}

		/// <summary>
		/// These attributes steer XmlSerializer only. WriteValue and ReadValue work on fields, so
		/// the saved element is named after the singleRoadModifications field.
		/// </summary>
		[System.Xml.Serialization.XmlElement(ElementName = "SingleRoadModification")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public LinkData[] SingleRoadModifications
		{
			get
			{
				return this.singleRoadModifications;
			}

			set
			{
				this.singleRoadModifications = value;
			}
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetOptimized()
		{
			return this.optimized;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetOptimized(bool value)
		{
			this.optimized = value;
		}


		/// <summary>
		/// Shared by the custom and extra class methods. The array is passed by ref because it may
		/// be created or replaced by a larger one here, and the new array must reach the field.
		/// </summary>
		private void SetClassSetting(ref RoadClassSetting[] settings, int index, Orientation orientation, double factor, double limit, bool disabled)
		{
			// Valid indices are 0..31; anything else throws before the array is touched.
			if (index < 0 || index > 31)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(Resources.StringTable.GetString273());
			}

			// A null array becomes 32 default slots, and a shorter one is grown to 32 while
			// keeping its entries. A longer array is left at its length.
			if (settings == null)
			{
				settings = new RoadClassSetting[32];
			}

			if (settings.Length < 32)
			{
				System.Array.Resize<RoadClassSetting>(ref settings, 32);
			}

			// A value of -1.0 means "not given". A disabled flag, or factor and limit both at
			// -1.0, resets the slot to its default and marks it disabled. For example,
			// DisableCustomClass(5) passes -1.0, -1.0 and true, so slot 5 becomes a default
			// setting with disabled set.
			if (disabled || (limit == -1.0 && factor == -1.0))
			{
				settings[index] = default(RoadClassSetting);
				settings[index].SetDisabled(true);
			}
			else
			{
				settings[index].SetDisabled(false);
				// A limit other than -1.0 selects the three-argument constructor; otherwise only
				// orientation and factor are passed.
				if (limit != -1.0)
				{
					settings[index] = new RoadClassSetting(orientation, factor, limit);
				}
				else
				{
					settings[index] = new RoadClassSetting(orientation, factor);
				}
			}
		}


		public void SetCustomClass(int index, Orientation orientation, double factor, double limit, bool disabled)
		{
			this.SetClassSetting(ref this.customClassSettings, index, orientation, factor, limit, disabled);
		}


		/// <summary>
		/// The overloads without a limit pass -1.0, which routes them to the two-argument
		/// constructor.
		/// </summary>
		public void SetCustomClass(int index, Orientation orientation, double factor, bool disabled)
		{
			this.SetClassSetting(ref this.customClassSettings, index, orientation, factor, -1.0, disabled);
		}


		public void SetCustomClass(int index, Orientation orientation, double factor)
		{
			this.SetClassSetting(ref this.customClassSettings, index, orientation, factor, -1.0, false);
		}


		/// <summary>
		/// Copies the fields of the given setting. One whose limit is -1.0 takes the no-limit path,
		/// and one with factor and limit both at -1.0 becomes disabled even if its own flag is
		/// clear.
		/// </summary>
		public void SetCustomClass(int index, RoadClassSetting setting)
		{
			this.SetClassSetting(ref this.customClassSettings, index, setting.GetOrientation(), setting.GetFactor(), setting.GetLimit(), setting.IsDisabled());
		}


		public void DisableCustomClass(int index)
		{
			this.SetClassSetting(ref this.customClassSettings, index, default(Orientation), -1.0, -1.0, true);
		}


		/// <summary>
		/// Uses factor 0.0, no limit and the default orientation; since the factor isn't -1.0, the
		/// slot ends up enabled.
		/// </summary>
		public void EnableCustomClass(int index)
		{
			this.SetClassSetting(ref this.customClassSettings, index, default(Orientation), 0.0, -1.0, false);
		}


		/// <summary>
		/// Calls Reset on each slot in place; the array and its length stay, and a null array is
		/// left null.
		/// </summary>
		public void ResetCustomClassSettings()
		{
			if (this.customClassSettings != null)
			{
				for (int i = 0; i < this.customClassSettings.Length; i++)
				{
					this.customClassSettings[i].Reset();
				}
			}
		}


		/// <summary>
		/// Extra-class counterparts of the SetCustomClass overloads, writing extraClassSettings
		/// under the same 0..31 range and -1.0 rules.
		/// </summary>
		public void SetExtraClass(int index, Orientation orientation, double factor, double limit, bool disabled)
		{
			this.SetClassSetting(ref this.extraClassSettings, index, orientation, factor, limit, disabled);
		}


		public void SetExtraClass(int index, Orientation orientation, double factor, bool disabled)
		{
			this.SetClassSetting(ref this.extraClassSettings, index, orientation, factor, -1.0, disabled);
		}


		public void SetExtraClass(int index, Orientation orientation, double factor)
		{
			this.SetClassSetting(ref this.extraClassSettings, index, orientation, factor, -1.0, false);
		}


		public void SetExtraClass(int index, RoadClassSetting setting)
		{
			this.SetClassSetting(ref this.extraClassSettings, index, setting.GetOrientation(), setting.GetFactor(), setting.GetLimit(), setting.IsDisabled());
		}


		public void DisableExtraClass(int index)
		{
			this.SetClassSetting(ref this.extraClassSettings, index, default(Orientation), -1.0, -1.0, true);
		}


		public void EnableExtraClass(int index)
		{
			this.SetClassSetting(ref this.extraClassSettings, index, default(Orientation), 0.0, -1.0, false);
		}


		/// <summary>
		/// Same in-place reset as ResetCustomClassSettings, applied to the extra class array.
		/// </summary>
		public void ResetExtraClassSettings()
		{
			if (this.extraClassSettings != null)
			{
				for (int i = 0; i < this.extraClassSettings.Length; i++)
				{
					this.extraClassSettings[i].Reset();
				}
			}
		}


		/// <summary>
		/// Works like SetClassSetting, but the slot is the road type's byte value and the array is
		/// sized to NrRoadTypes. A road type at or past NrRoadTypes throws.
		/// </summary>
		public void SetBaseRoad(RenroRo.Network.BaseRoadType roadType, Orientation orientation, double factor, double limit, bool disabled)
		{
			// The byte cast means typeIndex cannot be negative, so only the upper bound of 23 can
			// fail.
			int typeIndex = (byte)roadType;
			if (typeIndex < 0 || typeIndex >= (int)RenroRo.Network.BaseRoadType.NrRoadTypes)
			{
				throw new RenroRo.Shared.InvalidArgumentRouteException(Resources.StringTable.GetString274() +
				                                                           RenroRo.Network.BaseRoadType
					                                                           .NrRoadTypes.ToString());
			}

			if (this.baseRoadSettings == null)
			{
				this.baseRoadSettings = new RoadClassSetting[(int)RenroRo.Network.BaseRoadType.NrRoadTypes];
			}

			// Grows a short array, such as one given through SetBaseRoadSettings, and keeps its
			// entries.
			if (this.baseRoadSettings.Length < (int)RenroRo.Network.BaseRoadType.NrRoadTypes)
			{
				System.Array.Resize<RoadClassSetting>(ref this.baseRoadSettings, (int)RenroRo.Network.BaseRoadType.NrRoadTypes);
			}

			// Same -1.0 rules as SetClassSetting.
			if (disabled || (limit == -1.0 && factor == -1.0))
			{
				this.baseRoadSettings[typeIndex] = default(RoadClassSetting);
				this.baseRoadSettings[typeIndex].SetDisabled(true);
			}
			else
			{
				this.baseRoadSettings[typeIndex].SetDisabled(false);
				if (limit != -1.0)
				{
					this.baseRoadSettings[typeIndex] = new RoadClassSetting(orientation, factor, limit);
				}
				else
				{
					this.baseRoadSettings[typeIndex] = new RoadClassSetting(orientation, factor);
				}
			}
		}


		public void SetBaseRoad(RenroRo.Network.BaseRoadType roadType, Orientation orientation, double factor, bool disabled)
		{
			this.SetBaseRoad(roadType, orientation, factor, -1.0, disabled);
		}


		public void SetBaseRoad(RenroRo.Network.BaseRoadType roadType, Orientation orientation, double factor)
		{
			this.SetBaseRoad(roadType, orientation, factor, -1.0, false);
		}


		public void SetBaseRoad(RenroRo.Network.BaseRoadType roadType, RoadClassSetting setting)
		{
			this.SetBaseRoad(roadType, setting.GetOrientation(), setting.GetFactor(), setting.GetLimit(), setting.IsDisabled());
		}


		public void DisableBaseRoad(RenroRo.Network.BaseRoadType roadType)
		{
			this.SetBaseRoad(roadType, default(Orientation), -1.0, -1.0, true);
		}


		public void EnableBaseRoad(RenroRo.Network.BaseRoadType roadType)
		{
			this.SetBaseRoad(roadType, default(Orientation), 0.0, -1.0, false);
		}


		/// <summary>
		/// Same in-place reset, applied to the base road array.
		/// </summary>
		public void ResetBaseRoadSettings()
		{
			if (this.baseRoadSettings != null)
			{
				for (int i = 0; i < this.baseRoadSettings.Length; i++)
				{
					this.baseRoadSettings[i].Reset();
				}
			}
		}


		[System.Runtime.CompilerServices.SpecialName]
		public double GetOffset()
		{
			return this.offset;
		}


		/// <summary>
		/// Values above 1e150 are stored as 1e150, so SetOffset(1e200) leaves 1e150. There is no
		/// lower bound.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public void SetOffset(double value)
		{
			if (value > 1E+150)
			{
				this.offset = 1E+150;
				return;
			}

			this.offset = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		internal double ComputeSpreadFactor()
		{
			// A tolerance of exactly 1.0 returns -1.0 instead of a factor.
			if (this.tolerance == 1.0)
			{
				return -1.0;
			}

			// Otherwise the result is 1.25 − tolerance/4. Tolerance 0.8 gives 1.05 and 0 gives
			// 1.25, so tolerances in [0, 1) give results in (1.0, 1.25].
			return 1.0 + (0.25 - this.tolerance / 4.0);
		}


		[System.Runtime.CompilerServices.SpecialName]
		public double ComputeToleranceCurve()
		{
			// Eleven entries, one for each tenth of (1 − tolerance); the result is read by linear
			// interpolation between neighbouring entries.
			double[] curve = new double[]
			{
				0.0, 0.001, 0.004, 0.02, 0.06, 0.13, 0.26, 0.43, 0.56, 0.88,
				1.0
			};
			// SetTolerance keeps tolerance in [0, 1], so step is 0..10. For 0.8, (1 − 0.8) × 10
			// evaluates to 1.9999999999999996 in doubles, so step is 1. The result is 0.001 +
			// 0.9999999999999996 × (0.004 − 0.001), about 0.004.
			int step = (int)((1.0 - this.tolerance) * 10.0);
			double value = curve[step];
			// At tolerance 0, step is 10, the last index. The guard stops a read at index 11, and
			// the table's last value, 1.0, is returned.
			if (step < curve.Length - 1)
			{
				value += ((1.0 - this.tolerance) * 10.0 - step) * (curve[step + 1] - curve[step]);
			}

			return value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public double GetTolerance()
		{
			return this.tolerance;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetTolerance(double value)
		{
			// Both bounds are inclusive, so 0.0 and 1.0 are accepted.
			if (value < 0.0 || value > 1.0)
			{
				throw new RenroRo.Shared.ArgumentOutOfRangeRouteException(Resources.StringTable.GetString275());
			}

			this.tolerance = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetEnableCaching()
		{
			return this.enableCaching;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetEnableCaching(bool value)
		{
			this.enableCaching = value;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public bool GetLogSearch()
		{
			return this.logSearch;
		}


		[System.Runtime.CompilerServices.SpecialName]
		public void SetLogSearch(bool value)
		{
			this.logSearch = value;
		}


		public override string ToString()
		{
			// tolerance is appended using the current culture's number format.
			return Resources.StringTable.GetString276() + this.routeKind.ToString() + Resources.StringTable.GetString121() + this.tolerance;
		}

		/// <summary>
		/// RoadModifications is not saved, so it is turned into the serializable array first;
		/// without this step a save writes stale or missing modifications.
		/// </summary>
		public void Save(string path)
		{
			this.singleRoadModifications = LinkData.ToData(this.roadModifications);
			// FileMode.Create overwrites an existing file.
			using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Create))
			{
				RouteOptions.WriteValue("RouteOptions", this).Save(fileStream);
			}
		}

		/// <summary>
		/// A missing file throws FileNotFoundException. The graph is used only to rebuild the road
		/// modifications.
		/// </summary>
		public static RouteOptions Load(App.Routing.RoadGraph graph, string path)
		{
			if (!System.IO.File.Exists(path))
			{
				throw new System.IO.FileNotFoundException(Resources.StringTable.GetString277() + path + Resources.StringTable.GetString278());
			}

			using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open))
			{
				// The root element's name is not checked. ReadValue starts from the default
				// constructor, so settings absent from the file keep the defaults it sets.
				RouteOptions options = (RouteOptions)RouteOptions.ReadValue(System.Xml.Linq.XElement.Load(fileStream), typeof(RouteOptions));
				// Turns the saved array back into the live collection. The handlers stay null
				// because they are never written.
				options.RoadModifications = LinkData.ToCollection(graph, options.SingleRoadModifications);
				return options;
			}
		}

		/// <summary>
		/// XmlSerializer takes only public types, and these options, the fleet options and the
		/// classes they hold are internal, so Save writes them field by field: one element per field (NonSerialized and
		/// delegate fields left out), arrays as Item elements, nested objects and structs by their
		/// own fields, null as nil. On load a field without an element keeps its default.
		/// </summary>
		internal static System.Xml.Linq.XElement WriteValue(string name, object value)
		{
			// EncodeLocalName turns field names containing characters not allowed in XML names
			// into valid element names. ReadValue encodes names the same way when it looks fields
			// up.
			System.Xml.Linq.XElement element = new System.Xml.Linq.XElement(System.Xml.XmlConvert.EncodeLocalName(name));
			if (value == null)
			{
				// nil is written with the value true, which ReadValue's bool? cast reads back.
				element.SetAttributeValue("nil", true);
			}
			else if (value is string || value is System.Enum)
			{
				// Enums are written by name and read back with Enum.Parse.
				element.Value = value.ToString();
			}
			else if (value is System.TimeSpan || value is System.DateTime)
			{
				// TimeSpan and DateTime are written as invariant tick counts. A DateTime rebuilt
				// from ticks has unspecified Kind.
				element.Value = (value is System.TimeSpan ? ((System.TimeSpan)value).Ticks : ((System.DateTime)value).Ticks).ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
			else if (value.GetType().IsPrimitive || value is decimal)
			{
				// Doubles and floats use round-trip format, and every number uses the invariant
				// culture, so reloaded values match regardless of the machine's locale.
				element.Value = value is double ? ((double)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture) :
				                value is float ? ((float)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture) :
				                System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
			}
			else if (value is System.Array)
			{
				// Each element becomes an Item element in order, with null elements written as
				// nil. Element runtime types are not recorded.
				foreach (object item in (System.Array)value)
				{
					element.Add(RouteOptions.WriteValue("Item", item));
				}
			}
			else
			{
				// Any other object, struct or class, is written as one child per field from
				// SavedFields, recursively.
				foreach (System.Reflection.FieldInfo field in RouteOptions.SavedFields(value.GetType()))
				{
					element.Add(RouteOptions.WriteValue(field.Name, field.GetValue(value)));
				}
			}

			return element;
		}

		internal static object ReadValue(System.Xml.Linq.XElement element, System.Type type)
		{
			// A nil element yields null whatever the target type.
			if ((bool?)element.Attribute("nil") == true)
			{
				return null;
			}

			if (type == typeof(string))
			{
				return element.Value;
			}

			if (type.IsEnum)
			{
				return System.Enum.Parse(type, element.Value);
			}

			if (type == typeof(System.TimeSpan) || type == typeof(System.DateTime))
			{
				long ticks = long.Parse(element.Value, System.Globalization.CultureInfo.InvariantCulture);
				return type == typeof(System.TimeSpan) ? (object)new System.TimeSpan(ticks) : new System.DateTime(ticks);
			}

			if (type.IsPrimitive || type == typeof(decimal))
			{
				// Parses the invariant text written by WriteValue.
				return System.Convert.ChangeType(element.Value, type, System.Globalization.CultureInfo.InvariantCulture);
			}

			if (type.IsArray)
			{
				// Only Item children count, and the array length is their number. An array element
				// with no children reads back as an empty array, not null.
				System.Collections.Generic.List<System.Xml.Linq.XElement> items = new System.Collections.Generic.List<System.Xml.Linq.XElement>(element.Elements("Item"));
				System.Array array = System.Array.CreateInstance(type.GetElementType(), items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					array.SetValue(RouteOptions.ReadValue(items[i], type.GetElementType()), i);
				}

				return array;
			}

			// Classes are built by their parameterless constructor, public or not, so fields the
			// file lacks keep their defaults; a class without one starts with every field zero.
			object result = type.IsValueType || type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null
				? System.Activator.CreateInstance(type, true)
				: System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
			foreach (System.Reflection.FieldInfo field in RouteOptions.SavedFields(type))
			{
				// Each field is read as its declared type, since the file names no runtime type.
				// Elements that match no field are ignored.
				System.Xml.Linq.XElement child = element.Element(System.Xml.XmlConvert.EncodeLocalName(field.Name));
				if (child != null)
				{
					field.SetValue(result, RouteOptions.ReadValue(child, field.FieldType));
				}
			}

			return result;
		}

		/// <summary>
		/// The field list used by both WriteValue and ReadValue, so writing and reading cover the
		/// same fields.
		/// </summary>
		private static System.Collections.Generic.List<System.Reflection.FieldInfo> SavedFields(System.Type type)
		{
			System.Collections.Generic.List<System.Reflection.FieldInfo> fields = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
			// Walks from the type up through its base classes, stopping before object.
			// DeclaredOnly keeps a field from being listed again at each level.
			for (System.Type current = type; current != null && current != typeof(object); current = current.BaseType)
			{
				foreach (System.Reflection.FieldInfo field in current.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
				{
					// Excludes fields marked NonSerialized, delegate-typed fields and
					// RoadGraph-typed fields.
					if (!field.IsDefined(typeof(System.NonSerializedAttribute), false) && !typeof(System.Delegate).IsAssignableFrom(field.FieldType) && field.FieldType != typeof(App.Routing.RoadGraph))
					{
						fields.Add(field);
					}
				}
			}

			return fields;
		}

		/// <summary>
		/// The cost function for vehicles without their own profile: the constraints when set,
		/// otherwise one that prices nothing.
		/// </summary>
		public Routing.CostFunction DefaultProfile()
		{
			// Returns the stored constraints object itself, so changes made to it change these
			// options.
			if (this.constraints != null)
			{
				return this.constraints;
			}

			// A new instance is built on each call, so callers don't share it.
			return new Routing.CostFunction(RenroRo.Network.Unit.Kilometer, 0d, 0d);
		}

		/// <summary>
		/// Handler signatures. Instances are held in the NonSerialized handler fields and exposed
		/// through XmlIgnore properties.
		/// </summary>
		public delegate double CostFunction(int fromId, int toId, int linkId, double length, double cost);

		public delegate double LookupFunction(int fromId, int toId, int linkId);

		public delegate void AssignAction(int fromId, int toId, double value);

		public delegate void ChangeAction(int fromId, int toId, double value);

		internal delegate void ResultAction(RouteResult result);
	}
}
