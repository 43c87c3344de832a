/*
 * Holds one compiled OW script routine and gives the interpreter typed access to its variables on
 * the shared Brain.Stack. Load reads the start position, the parameter and local counts, and a
 * type-tagged template for each local; the templates stay in subParams, and running code only sees
 * copies. For each call, ReVariables lays fresh copies at Brain.StackPt, VariableBaseSet records
 * that position as StackBase and reserves LocalCt slots, and VariableBaseFree restores the
 * caller's base. In between, the get/set methods address slots relative to StackBase, the setParam
 * methods address them relative to Brain.StackPt, and setLife edits a live creature or its cell,
 * reporting failures through Brain.Exception.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.DirectX;
using static Planet.Lib;

namespace Planet
{
namespace ALife
{
	/// <summary>
	/// OWエンジン用関数de-ta
	/// </summary>
	internal class owlSub
	{
		/// <summary>
		/// The first four members classify a routine's kind; Int, Float, vector and life also serve
		/// as function result types, and all members after msgRoutine double as variable types
		/// returned by getValueType.
		/// </summary>
		public enum LType{subGeneral,subRoutine,actionRoutine,msgRoutine,Int,Float,intSq,floatSq,vector,life}

		#region union
		/// <summary>
		/// Each value type is a mutable box, so a slot in the object[] stack can be updated in
		/// place through a cast without replacing the slot object.
		/// </summary>
		public class IntValue
		{
			public int Value;
		}
		public class IntValueSq
		{
			public int[] Value;
		}
		public class SngValue
		{
			public float Value;
		}
		public class SngValueSq
		{
			public float[] Value;
		}
		public class VectorValue
		{
			public Vector3 Value = new Vector3(0.0f,0.0f,0.0f);
		}
		/// <summary>
		/// A life reference packed into a Vector3: X holds Life.lifPrms.ID, Y holds Life.ID, and Z
		/// holds a parts ID or -1.
		/// </summary>
		public class LifeValue
		{
			public Vector3 Value = new Vector3(0.0f,0.0f,0.0f);
			public LifeValue()
			{
				Clear();
			}
			/// <summary>
			/// (-1,-1,-1) is the empty reference; getLifeID tests only X == -1 to detect it, so a
			/// fresh LifeValue resolves to no life.
			/// </summary>
			public void Clear()
			{
				Value = new Vector3(-1.0f,-1.0f,-1.0f);
			}
			/// <summary>
			/// Z is set to -1, so a later Position write through this reference passes parts ID -1
			/// to GetPosition and SetPosition.
			/// </summary>
			public void SetID(clsLife Life)
			{
				this.Value = new Vector3((float)Life.lifPrms.ID,(float)Life.ID,-1.0f);
			}
			/// <summary>
			/// Stores PartsID in Z, which setLife later passes to GetPosition and SetPosition for
			/// Position writes.
			/// </summary>
			public void SetID(clsLife Life, int PartsID)
			{
				this.Value = new Vector3((float)Life.lifPrms.ID,(float)Life.ID,(float)PartsID);
			}
		}
		#endregion

		//--------------------------------------------------------------
		//　フィールド
		//--------------------------------------------------------------
		private LType mSubType;

		public LType SubType{get{return mSubType;}}

		/// <summary>
		/// Set by Load from the Int16 that opens the routine's record; this class does not read it
		/// again.
		/// </summary>
		public int StartPt;

		/// <summary>
		/// Templates for all LocalCt variables, parameters first (indices 0..ParamsCt-1), then true
		/// locals; ReVariables copies from them and never hands them to running code.
		/// </summary>
		private object[] subParams;
		/// <summary>
		/// Indexed by local index minus ParamsCt, so it covers only the variables after the
		/// parameters; true marks a template that carries initial data from the file.
		/// </summary>
		private bool[] ParamsInit;
		/// <summary>
		/// Number of leading entries in subParams that are parameters rather than locals.
		/// </summary>
		private int ParamsCt;
		public int paramCount{get{return ParamsCt;}}
		/// <summary>
		/// Total variable slots, parameters included; VariableBaseSet and VariableBaseFree move
		/// Brain.StackPt by exactly this amount.
		/// </summary>
		private int LocalCt;
		public int localCount{get{return LocalCt;}}

		/// <summary>
		/// Stack index of this routine's variable 0 during the current activation; every
		/// intVar-based accessor adds it to the index it is given.
		/// </summary>
		public int StackBase;

		#region getValueType
		/// <summary>
		/// Inspects the template, not the stack, and the index is not offset by StackBase. Anything
		/// that matches none of the checked types, including a null entry, is reported as life.
		/// </summary>
		public owlSub.LType getValueType(int intVar)
		{
			if(this.subParams[intVar] is owlSub.SngValue)
			{
				return owlSub.LType.Float;
			}
			else if(subParams[intVar] is owlSub.IntValue)
			{
				return owlSub.LType.Int;
			}
			else if(subParams[intVar] is owlSub.SngValueSq)
			{
				return owlSub.LType.floatSq;
			}
			else if(subParams[intVar] is owlSub.IntValueSq)
			{
				return owlSub.LType.intSq;
			}
			else if(subParams[intVar] is owlSub.VectorValue)
			{
				return owlSub.LType.vector;
			}
			else
			{
				return owlSub.LType.life;
			}
		}
		#endregion
		#region setValue(owlInterpreter.brainData Brain,int intVar,ref float Value)
		/// <summary>
		/// Stores a float into a scalar slot. An int slot gets Convert.ToInt32, which rounds half
		/// to even (2.5 gives 2, 3.5 gives 4), and slots of any other type are left unchanged.
		/// </summary>
		public void setValue(owlInterpreter.brainData Brain,int intVar,ref float Value)
		{
			intVar += StackBase;

			if(Brain.Stack[intVar] is owlSub.SngValue)
			{
				((owlSub.SngValue)Brain.Stack[intVar]).Value = Value;
			}
			else if(Brain.Stack[intVar] is owlSub.IntValue)
			{
				((owlSub.IntValue)Brain.Stack[intVar]).Value = Convert.ToInt32(Value);
				// Writes the rounded value back through the ref, so the caller continues with what
				// was actually stored, for example 3.7 becomes 4.
				Value = ((owlSub.IntValue)Brain.Stack[intVar]).Value;
			}
		}
		#endregion
		#region setVector
		/// <summary>
		/// Vectorのドット指定書き替え
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="intVar"></param>
		/// <param name="dot"></param>
		/// <param name="Value"></param>
		public void setVector(owlInterpreter.brainData Brain,int intVar,owlLifeDot dot,Vector3 Value)
		{
			intVar += StackBase;

			// Single-component writes take their number from Value.X whatever the component, so
			// for DotY a value (5,0,0) sets Y to 5.
			switch(dot)
			{
				case owlLifeDot.XYZ:
					((owlSub.VectorValue)Brain.Stack[intVar]).Value = Value;
					break;
				case owlLifeDot.DotX:
					((owlSub.VectorValue)Brain.Stack[intVar]).Value.X = Value.X;
					break;
				case owlLifeDot.DotY:
					((owlSub.VectorValue)Brain.Stack[intVar]).Value.Y = Value.X;
					break;
				case owlLifeDot.DotZ:
					((owlSub.VectorValue)Brain.Stack[intVar]).Value.Z = Value.X;
					break;
				default:
					// Exception code 99 marks an unsupported dot selector; the variable is left
					// unchanged.
					Brain.Exception = 99;
					return;
			}
		}
		#endregion
		#region setLife
		/// <summary>
		/// Lifeをもらう
		/// </summary>
		/// <param name="ALife"></param>
		/// <param name="ID"></param>
		/// <returns></returns>
		private clsLife getLifeID(clsALife ALife, Vector3 ID)
		{
			// X == -1 is the empty-reference marker set by LifeValue.Clear and VAR_LIFE, so no
			// lookup is attempted for it.
			if(ID.X == -1.0f)
			{
				return null;
			}
			else
			{
				// The float IDs are rounded back to int with Convert.ToInt32; a null result from
				// GetLife is treated by the caller as a missing life.
				return ALife.GetLife(Convert.ToInt32(ID.X),Convert.ToInt32(ID.Y));
			}
		}

		/// <summary>
		/// Lifeのドット指定書き替え
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="intVar"></param>
		/// <param name="dot"></param>
		/// <param name="Value"></param>
		public void setLife(BinaryReader Program,clsALife ALife,owlInterpreter.brainData Brain,int intVar,owlLifeDot dot,Vector3 Value)
		{
			clsLife Life;
			Vector3 vctWork1,vctWork2;
			owlLifeDot dtModeSecond;
			clsLife.DKind datLifeKind;
			int intWork;
			Ecosphere ecoWork;
			clsMap.cellData celWork;
			int intPartsID;

			// The plain component selectors edit the life variable itself; any other dot value
			// names a property of the referenced creature and goes to the default branch.
			switch(dot)
			{
				case owlLifeDot.DotX:
					((owlSub.LifeValue)Brain.Stack[intVar + StackBase]).Value.X = Value.X;
					break;
				case owlLifeDot.DotY:
					((owlSub.LifeValue)Brain.Stack[intVar + StackBase]).Value.Y = Value.X;
					break;
				case owlLifeDot.DotZ:
					((owlSub.LifeValue)Brain.Stack[intVar + StackBase]).Value.Z = Value.X;
					break;
				case owlLifeDot.XYZ:
					((owlSub.LifeValue)Brain.Stack[intVar + StackBase]).Value = Value;
					break;
				default:
					// vctWork2 keeps the raw reference, because its Z part is needed later as the
					// parts ID for Position writes.
					vctWork2 = ((owlSub.LifeValue)Brain.Stack[intVar + StackBase]).Value;
					Life = getLifeID(ALife,vctWork2);
					// Exception code 7 is raised when the reference is empty or GetLife finds
					// nothing, and nothing is written.
					if(Life == null)
					{
						Brain.Exception = 7;
						return;
					}

					// Splits the combined selector: the bits covered by DotZ choose the component,
					// and the low six bits kept on the next line choose the property.
					dtModeSecond = dot & owlLifeDot.DotZ;
					dot = dot & (owlLifeDot)0x3f;

					switch(dot)
					{
						case owlLifeDot.ARG:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									// As in the variable case, every single-component write below
									// reads its number from Value.X.
									Life.Arg0 = Value.X;
									break;
								case owlLifeDot.DotY:
									Life.Arg1 = Value.X;
									break;
								case owlLifeDot.DotZ:
									Life.Arg2 = Value.X;
									break;
								default:
									Life.Arg = Value;
									break;
							}
							break;
						case owlLifeDot.Length:
							Life.FullLength = Value.X;
							break;
						case owlLifeDot.Flock:
							// Only the X and Y components are handled here; a full-vector Flock
							// write falls through both cases and changes nothing.
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.boolFlock = Convert.ToBoolean(Value.X);
									break;
								case owlLifeDot.DotY:
									Life.FlockID = Convert.ToInt32(Value.X);
									break;
							}
							break;
						case owlLifeDot.Flag:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.boolAcrobat = Convert.ToBoolean(Value.X);
									break;
								case owlLifeDot.DotY:
									Life.boolAnimated = Convert.ToBoolean(Value.X);
									break;
								case owlLifeDot.DotZ:
									Life.boolSleep = Convert.ToBoolean(Value.X);
									break;
							}
							break;
						case owlLifeDot.TerritoryCenter:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.TerritoryCenter.X = Value.X;
									break;
								case owlLifeDot.DotY:
									Life.TerritoryCenter.Y = Value.X;
									break;
								case owlLifeDot.DotZ:
									Life.TerritoryCenter.Z = Value.X;
									break;
								default:
									Life.TerritoryCenter = Value;
									break;
							}
							break;
						case owlLifeDot.CharmLife:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									// The value is copied to vctWork1, changed and then assigned
									// back. A Vector3 read from a property is a copy, so changing
									// its X directly would not reach the life.
									vctWork1 = Life.CharmLife;
									vctWork1.X = Value.X;
									Life.CharmLife = vctWork1;
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.CharmLife;
									vctWork1.Y = Value.X;
									Life.CharmLife = vctWork1;
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.CharmLife;
									vctWork1.Z = Value.X;
									Life.CharmLife = vctWork1;
									break;
								default:
									Life.CharmLife = Value;
									break;
							}
							break;
						case owlLifeDot.RangeSize:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.TerritorySize = Value.X;
									break;
								case owlLifeDot.DotY:
									Life.CharmSize = Value.X;
									break;
							}
							break;
						case owlLifeDot.TargetLife:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.TargetLife;
									vctWork1.X = Value.X;
									Life.TargetLife = vctWork1;
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.TargetLife;
									vctWork1.Y = Value.X;
									Life.TargetLife = vctWork1;
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.TargetLife;
									vctWork1.Z = Value.X;
									Life.TargetLife = vctWork1;
									break;
								default:
									Life.TargetLife = Value;
									break;
							}
							break;
						case owlLifeDot.DestinationKind:
							// Casting the float to the enum truncates toward zero, so 2.9 selects
							// kind 2. The range check then accepts only 0 through DKind.Port and
							// raises exception 9 for any other value.
							datLifeKind = (clsLife.DKind)Value.X;
							if((0 <= (int)datLifeKind)&&((int)datLifeKind <= (int)clsLife.DKind.Port))
							{
								Life.DestinationKind = (clsLife.DKind)Value.X;
							}
							else
							{
								Brain.Exception = 9;
							}
							break;
						case owlLifeDot.SpeedControl:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									// The gear is rounded and then clamped to 0..2; for example
									// 2.6 rounds to 3 and is stored as 2, and -1 is stored as 0.
									intWork = Convert.ToInt32(Value.X);
									if(intWork < 0)intWork = 0;
									if(intWork > 2)intWork = 2;
									Life.SpeedGear = intWork;
									break;
								case owlLifeDot.DotY:
									// The sway bias is clamped to -1..1 before it is stored, so
									// 1.5 becomes 1.
									if(Value.X < -1.0f)Value.X = -1.0f;
									if(Value.X > 1.0f)Value.X = 1.0f;
									Life.SwayBias = Value.X;
									break;
							}
							break;
						case owlLifeDot.WhereGoing:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									ecoWork = (Ecosphere)Value.X;
									// Only values strictly between Ecosphere.None and
									// Ecosphere.Test are accepted; any other value raises
									// exception 8 and returns at once.
									if(((int)Ecosphere.None < (int)ecoWork)&&((int)ecoWork < (int)Ecosphere.Test))
									{
										Life.SetEcosphereWhere(ecoWork);
									}
									else
									{
										Brain.Exception = 8;
										return;
									}
									break;
								case owlLifeDot.DotY:
									ecoWork = (Ecosphere)Value.X;
									if(((int)Ecosphere.None < (int)ecoWork)&&((int)ecoWork < (int)Ecosphere.Test))
									{
										Life.SetEcosphereGoing(ecoWork);
									}
									else
									{
										Brain.Exception = 8;
										return;
									}
									break;
							}
							break;
						case owlLifeDot.Sundial:
							Life.Sundial = Value.X;
							break;
						case owlLifeDot.Position:
							// The parts ID comes from the Z part of the life reference, so one
							// reference can address a specific part; for a reference made by
							// SetID(Life) it is -1.
							intPartsID = Convert.ToInt32(vctWork2.Z);
							// Single-axis writes read the current position of that part first, so
							// the two axes that are not named keep their values.
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.GetPosition(intPartsID);
									Life.SetPosition(new Vector3(Value.X,vctWork1.Y,vctWork1.Z),intPartsID);
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.GetPosition(intPartsID);
									Life.SetPosition(new Vector3(vctWork1.X,Value.X,vctWork1.Z),intPartsID);
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.GetPosition(intPartsID);
									Life.SetPosition(new Vector3(vctWork1.X,vctWork1.Y,Value.X),intPartsID);
									break;
								default:
									Life.SetPosition(Value,intPartsID);
									break;
							}
							break;
						case owlLifeDot.Center:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.SetCenter(new Vector3(Value.X,Life.Center.Y,Life.Center.Z));
									break;
								case owlLifeDot.DotY:
									Life.SetCenter(new Vector3(Life.Center.X,Value.X,Life.Center.Z));
									break;
								case owlLifeDot.DotZ:
									Life.SetCenter(new Vector3(Life.Center.X,Life.Center.Y,Value.X));
									break;
								default:
									Life.SetCenter(Value);
									break;
							}
							break;
						case owlLifeDot.Mouth:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.MouthPosition = new Vector3(Value.X ,Life.MouthPosition.Y,Life.MouthPosition.Z);
									break;
								case owlLifeDot.DotY:
									Life.MouthPosition = new Vector3(Life.MouthPosition.X ,Value.X,Life.MouthPosition.Z);
									break;
								case owlLifeDot.DotZ:
									Life.MouthPosition = new Vector3(Life.MouthPosition.X ,Life.MouthPosition.Y,Value.X);
									break;
								default:
									Life.MouthPosition = Value;
									break;
							}
							break;
						case owlLifeDot.Forward:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.Forward;
									Life.Forward = new Vector3(Value.X,vctWork1.Y,vctWork1.Z);
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.Forward;
									Life.Forward = new Vector3(vctWork1.X,Value.X,vctWork1.Z);
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.Forward;
									Life.Forward = new Vector3(vctWork1.X,vctWork1.Y,Value.X);
									break;
								default:
									Life.Forward = Value;
									break;
							}
							break;
						case owlLifeDot.Rightward:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.Rightward;
									Life.Rightward = new Vector3(Value.X,vctWork1.Y,vctWork1.Z);
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.Rightward;
									Life.Rightward = new Vector3(vctWork1.X,Value.X,vctWork1.Z);
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.Rightward;
									Life.Rightward = new Vector3(vctWork1.X,vctWork1.Y,Value.X);
									break;
								default:
									Life.Rightward = Value;
									break;
							}
							break;
						case owlLifeDot.Upward:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.Upward;
									Life.Upward = new Vector3(Value.X,vctWork1.Y,vctWork1.Z);
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.Upward;
									Life.Upward = new Vector3(vctWork1.X,Value.X,vctWork1.Z);
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.Upward;
									Life.Upward = new Vector3(vctWork1.X,vctWork1.Y,Value.X);
									break;
								default:
									Life.Upward = Value;
									break;
							}
							break;
						case owlLifeDot.Destination:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.Destination;
									Life.Destination = new Vector3(Value.X,vctWork1.Y,vctWork1.Z);
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.Destination;
									Life.Destination = new Vector3(vctWork1.X,Value.X,vctWork1.Z);
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.Destination;
									Life.Destination = new Vector3(vctWork1.X,vctWork1.Y,Value.X);
									break;
								default:
									Life.Destination = Value;
									break;
							}
							break;
						case owlLifeDot.Speed:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.Speed.X = Value.X;
									break;
								case owlLifeDot.DotY:
									Life.Speed.Y = Value.X;
									break;
								case owlLifeDot.DotZ:
									Life.Speed.Z = Value.X;
									break;
								default:
									Life.Speed = Value;
									break;
							}
							break;
						case owlLifeDot.Rotate:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									vctWork1 = Life.Rotate;
									// Script angles are in degrees and are stored in radians; for
									// example 90 becomes π/2, about 1.5708.
									vctWork1.X = (float)(Value.X * Math.PI / 180.0f);
									Life.Rotate = vctWork1;
									break;
								case owlLifeDot.DotY:
									vctWork1 = Life.Rotate;
									vctWork1.Y = (float)(Value.X * Math.PI / 180.0f);
									Life.Rotate = vctWork1;
									break;
								case owlLifeDot.DotZ:
									vctWork1 = Life.Rotate;
									vctWork1.Z = (float)(Value.X * Math.PI / 180.0f);
									Life.Rotate = vctWork1;
									break;
								default:
									// The full-vector case converts all three components, unlike
									// the single-axis cases, which use only Value.X.
									Life.Rotate = new Vector3((float)(Value.X * Math.PI / 180),(float)(Value.Y * Math.PI / 180),(float)(Value.Z * Math.PI / 180));
									break;
							}
							break;
						case owlLifeDot.RotateSpeed:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.AccelAngle.X = (float)(Value.X * Math.PI / 180.0f);
									break;
								case owlLifeDot.DotY:
									Life.AccelAngle.Y = (float)(Value.X * Math.PI / 180.0f);
									break;
								case owlLifeDot.DotZ:
									Life.AccelAngle.Z = (float)(Value.X * Math.PI / 180.0f);
									break;
								default:
									Life.AccelAngle = new Vector3((float)(Value.X * Math.PI / 180),(float)(Value.Y * Math.PI / 180),(float)(Value.Z * Math.PI / 180));
									break;
							}
							break;
						case owlLifeDot.Height:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									// This raises the core's ground remake flag. The cell's ground
									// height then moves by the difference between the target and
									// the life's current GroundHeight; for example, from 3 to a
									// target of 5 adds 2.
									ALife.Core.boolEditGroudRemake = true;
									Life.Cell.GroundHeight += Value.X - Life.GroundHeight;
									break;
								case owlLifeDot.DotY:
									// Water uses the same difference rule, adding Value.X minus
									// the life's WaterHeight to the cell's WaterVolume, and raises
									// the water remake flag instead.
									ALife.Core.boolEditWaterRemake = true;
									Life.Cell.WaterVolume += Value.X - Life.WaterHeight;
									break;
								case owlLifeDot.DotZ:
									ALife.Core.boolEditGroudRemake = true;
									Life.Cell.Dig = Value.X;
									break;
							}
							break;
						case owlLifeDot.RockFlower:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									ALife.Core.boolEditGroudRemake = true;
									Life.Cell.Rock = Value.X;
									break;
								case owlLifeDot.DotY:
									Life.Cell.intFlower = Convert.ToInt32(Value.X);
									// The flower index is rounded and then clamped to 0..7.
									if(Life.Cell.intFlower < 0)Life.Cell.intFlower = 0;
									if(Life.Cell.intFlower > 7)Life.Cell.intFlower = 7;
									break;
							}
							break;
						case owlLifeDot.SurfaceColor:
							// The surface, stone, stuff and topping cases all raise the ground
							// remake flag before they write to the life's cell.
							ALife.Core.boolEditGroudRemake = true;
							celWork = Life.Cell;
							// Value.X is clamped to 0..1 before the component is chosen, which
							// covers every single-component write.
							if(Value.X < 0.0f)Value.X = 0.0f;
							if(Value.X > 1.0f)Value.X = 1.0f;
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									celWork.colSurface.Red = Value.X;
									break;
								case owlLifeDot.DotY:
									celWork.colSurface.Green = Value.X;
									break;
								case owlLifeDot.DotZ:
									celWork.colSurface.Blue = Value.X;
									break;
								default:
									celWork.colSurface.Red = Value.X;
									celWork.colSurface.Green = Value.Y;
									celWork.colSurface.Blue = Value.Z;
									break;
							}
							break;
						case owlLifeDot.StoneColor:
							ALife.Core.boolEditGroudRemake = true;
							celWork = Life.Cell;
							if(Value.X < 0.0f)Value.X = 0.0f;
							if(Value.X > 1.0f)Value.X = 1.0f;
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									celWork.vecStoneColor.X = Value.X;
									break;
								case owlLifeDot.DotY:
									celWork.vecStoneColor.Y = Value.X;
									break;
								case owlLifeDot.DotZ:
									celWork.vecStoneColor.Z = Value.X;
									break;
								default:
									celWork.vecStoneColor = Value;
									break;
							}
							break;
						case owlLifeDot.Stuff:
							ALife.Core.boolEditGroudRemake = true;
							celWork = Life.Cell;
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									celWork.vecStuff.X = Value.X;
									break;
								case owlLifeDot.DotY:
									celWork.vecStuff.Y = Value.X;
									break;
								case owlLifeDot.DotZ:
									celWork.vecStuff.Z = Value.X;
									break;
								default:
									celWork.vecStuff = Value;
									break;
							}
							// After any write the stuff vector is normalized; for example (3,0,4)
							// becomes (0.6,0,0.8).
							celWork.vecStuff.Normalize();
							break;
						case owlLifeDot.Topping:
							ALife.Core.boolEditGroudRemake = true;
							celWork = Life.Cell;
							if(Value.X < 0.0f)Value.X = 0.0f;
							if(Value.X > 1.0f)Value.X = 1.0f;
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									celWork.vecTopping.X = Value.X;
									break;
								case owlLifeDot.DotY:
									celWork.vecTopping.Y = Value.X;
									break;
								case owlLifeDot.DotZ:
									celWork.vecTopping.Z = Value.X;
									break;
								default:
									celWork.vecTopping = Value;
									break;
							}
							break;
						case owlLifeDot.Result:
							switch(dtModeSecond)
							{
								case owlLifeDot.DotX:
									Life.vecResult.X = Value.X;
									break;
								case owlLifeDot.DotY:
									Life.vecResult.Y = Value.X;
									break;
								case owlLifeDot.DotZ:
									Life.vecResult.Z = Value.X;
									break;
								default:
									Life.vecResult = Value;
									break;
							}
							break;
						default:
							// A property selector with no case above raises exception 99.
							Brain.Exception = 99;
							break;
					}
					break;
			}
			return;
		}
		#endregion
		#region setValueSq
		public int setValueSq(owlInterpreter.brainData Brain,int intVar,int intSq,ref float Value)
		{
			// Any exception thrown while indexing, such as intSq out of range or a parameter
			// wrapper with no array, is turned into the return code 1; 0 means the write went
			// through.
			try
			{
				intVar += StackBase;

				if(Brain.Stack[intVar] is owlSub.SngValueSq)
				{
					((owlSub.SngValueSq)Brain.Stack[intVar]).Value[intSq] = Value;
				}
				else if(Brain.Stack[intVar] is owlSub.IntValueSq)
				{
					((owlSub.IntValueSq)Brain.Stack[intVar]).Value[intSq] = Convert.ToInt32(Value);
					// As in setValue, an int element receives the rounded value, and that value is
					// passed back through the ref.
					Value = ((owlSub.IntValueSq)Brain.Stack[intVar]).Value[intSq];
				}
			}
			catch
			{
				// When a write fails, the slot and Value keep whatever they held before the
				// failing statement.
				return 1;
			}
			return 0;
		}
		#endregion
		#region getValue
		/// <summary>
		/// Reads a scalar slot as a float; int slots are widened, and slots of any other type read
		/// as 0.
		/// </summary>
		public void getValue(owlInterpreter.brainData Brain,int intVar,out float Value)
		{
			intVar += StackBase;

			if(Brain.Stack[intVar] is owlSub.SngValue)
			{
				Value = ((owlSub.SngValue)Brain.Stack[intVar]).Value;
			}
			else if(Brain.Stack[intVar] is owlSub.IntValue)
			{
				Value = ((owlSub.IntValue)Brain.Stack[intVar]).Value;
			}
			else
			{
				Value = 0.0f;
			}
		}
		#endregion
		#region getVector
		public void getVector(owlInterpreter.brainData Brain,int intVar,owlLifeDot dot,out Vector3 Value,out owlInterpreter.Dkind datKind)
		{
			float fltWork = 0.0f;

			intVar += StackBase;

			switch(dot)
			{
				case owlLifeDot.DotX:
					fltWork = ((owlSub.VectorValue)Brain.Stack[intVar]).Value.X;
					// A single component is copied into all three parts and tagged Sngle, so a
					// caller that expects a scalar can read any part; for example DotY of (1,2,3)
					// gives (2,2,2).
					Value = new Vector3(fltWork,fltWork,fltWork);
					datKind = owlInterpreter.Dkind.Sngle;
					break;
				case owlLifeDot.DotY:
					fltWork = ((owlSub.VectorValue)Brain.Stack[intVar]).Value.Y;
					Value = new Vector3(fltWork,fltWork,fltWork);
					datKind = owlInterpreter.Dkind.Sngle;
					break;
				case owlLifeDot.DotZ:
					fltWork = ((owlSub.VectorValue)Brain.Stack[intVar]).Value.Z;
					Value = new Vector3(fltWork,fltWork,fltWork);
					datKind = owlInterpreter.Dkind.Sngle;
					break;
				case owlLifeDot.XYZ:
					Value = ((owlSub.VectorValue)Brain.Stack[intVar]).Value;
					datKind = owlInterpreter.Dkind.Vector3;
					break;
				default:
					// An unsupported selector gives a zero vector tagged Sngle instead of raising
					// an exception.
					Value = new Vector3(0.0f,0.0f,0.0f);
					datKind = owlInterpreter.Dkind.Sngle;
					break;
			}
		}
		#endregion
		#region getLife
		/// <summary>
		/// 全体ポインタ取出し
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="intVar"></param>
		/// <param name="Value"></param>
		public void getLife(owlInterpreter.brainData Brain,int intVar,out Vector3 Value)
		{
			// Returns the packed reference unchanged; unlike the overload that takes ALife, it
			// does no check and no property lookup.
			intVar += StackBase;

			Value = ((owlSub.LifeValue)Brain.Stack[intVar]).Value;
		}

		/// <summary>
		/// 全体ポインタ値切りえ
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="intVar"></param>
		/// <param name="Value"></param>
		public void setLife(owlInterpreter.brainData Brain,int intVar,Vector3 Value)
		{
			intVar += StackBase;

			((owlSub.LifeValue)Brain.Stack[intVar]).Value = Value;
		}

		/// <summary>
		/// 生物情報取得
		/// </summary>
		/// <param name="ALife"></param>
		/// <param name="Brain"></param>
		/// <param name="intVar"></param>
		/// <param name="dot"></param>
		/// <param name="Value"></param>
		/// <param name="datKind"></param>
		public void getLife(clsALife ALife,owlInterpreter.brainData Brain,int intVar,owlLifeDot dot,out Vector3 Value,out owlInterpreter.Dkind datKind)
		{
			intVar += StackBase;

			// The reference is passed through LifeValueCheck and the result is stored back into
			// the variable before GetLifeDot reads the property, so the variable keeps the checked
			// form.
			Value = owlInterpreter.LifeValueCheck(ALife,((owlSub.LifeValue)Brain.Stack[intVar]).Value);
			((owlSub.LifeValue)Brain.Stack[intVar]).Value = Value;

			datKind = owlInterpreter.Dkind.Sngle;
			owlInterpreter.GetLifeDot(Brain,ALife,dot,ref Value,ref datKind);
		}
		#endregion
		#region getFunction
		public void getFunction(owlInterpreter.brainData Brain,out Vector3 Value,out owlInterpreter.Dkind datKind)
		{
			float fltWork;

			// A function's result lives in the first slot after its parameters, that is the first
			// true local.
			int intVar = StackBase + paramCount;

			// Scalars are copied into all three parts and tagged Sngle, matching getVector's
			// convention.
			if(Brain.Stack[intVar] is owlSub.SngValue)
			{
				fltWork = ((owlSub.SngValue)Brain.Stack[intVar]).Value;
				Value = new Vector3(fltWork,fltWork,fltWork);
				datKind = owlInterpreter.Dkind.Sngle;
				return;
			}
			if(Brain.Stack[intVar] is owlSub.IntValue)
			{
				fltWork = ((owlSub.IntValue)Brain.Stack[intVar]).Value;
				Value = new Vector3(fltWork,fltWork,fltWork);
				datKind = owlInterpreter.Dkind.Sngle;
				return;
			}
			if(Brain.Stack[intVar] is owlSub.VectorValue)
			{
				Value = ((owlSub.VectorValue)Brain.Stack[intVar]).Value;
				datKind = owlInterpreter.Dkind.Vector3;
				return;
			}
			if(Brain.Stack[intVar] is owlSub.LifeValue)
			{
				Value = ((owlSub.LifeValue)Brain.Stack[intVar]).Value;
				datKind = owlInterpreter.Dkind.Life;
				return;
			}
			// A slot of any other type, such as an array, yields a zero vector tagged Sngle.
			Value = new Vector3(0.0f,0.0f,0.0f);
			datKind = owlInterpreter.Dkind.Sngle;
		}
		#endregion
		#region getValueSq
		/// <summary>
		/// Mirrors setValueSq: it returns 1 and sets Value to 0 when indexing throws, and returns 0
		/// otherwise.
		/// </summary>
		public int getValueSq(owlInterpreter.brainData Brain,int intVar,int intSq,out float Value)
		{
			try
			{
				intVar += StackBase;

				if(Brain.Stack[intVar] is owlSub.SngValueSq)
				{
					Value = ((owlSub.SngValueSq)Brain.Stack[intVar]).Value[intSq];
				}
				else if(Brain.Stack[intVar] is owlSub.IntValueSq)
				{
					Value = ((owlSub.IntValueSq)Brain.Stack[intVar]).Value[intSq];
				}
				else
				{
					Value = 0.0f;
				}
			}
			catch
			{
				Value = 0.0f;
				return 1;
			}
			return 0;
		}
		#endregion
		#region setParamCore
		/// <summary>
		/// Sub呼出し側まで変数を戻す（単純数値）
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="Value"></param>
		public void setParamCore(owlInterpreter.brainData Brain,int intParam,float Value)
		{
			// Unlike the StackBase-relative accessors, the setParam methods index from
			// Brain.StackPt.
			int intVar = Brain.StackPt + intParam;

			// Any slot that is not a float is cast as an int, so a vector or array slot here
			// throws an InvalidCastException; ints are stored with Convert.ToInt32 rounding.
			if(Brain.Stack[intVar] is owlSub.SngValue)
			{
				((owlSub.SngValue)Brain.Stack[intVar]).Value = Value;
			}
			else
			{
				((owlSub.IntValue)Brain.Stack[intVar]).Value = Convert.ToInt32(Value);
			}
		}

		/// <summary>
		/// Sub呼出し側まで変数を戻す（ベクトル）
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="Value"></param>
		public void setParamVector(owlInterpreter.brainData Brain,int intParam,Vector3 Value)
		{
			// Replaces the whole vector in the slot at Brain.StackPt + intParam; the slot must
			// hold a VectorValue.
			int intVar = Brain.StackPt + intParam;
			((owlSub.VectorValue)Brain.Stack[intVar]).Value = Value;
		}

		/// <summary>
		/// Sub呼出し側まで変数を戻す（生物ID）
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="Value"></param>
		public void setParamLife(owlInterpreter.brainData Brain,int intParam,Vector3 Value)
		{
			// Replaces the packed life reference in the slot at Brain.StackPt + intParam; the slot
			// must hold a LifeValue.
			int intVar = Brain.StackPt + intParam;
			((owlSub.LifeValue)Brain.Stack[intVar]).Value = Value;
		}
		/// <summary>
		/// Returns the slot object itself, relative to StackBase, so the caller gets the live box
		/// rather than a copy of its array.
		/// </summary>
		public object getSq(owlInterpreter.brainData Brain,int intParam)
		{
			intParam += StackBase;
			return Brain.Stack[intParam];
		}
		public void setParamSq(owlInterpreter.brainData Brain,int intParam,object Value)
		{
			// The array reference is assigned, not copied, so after this call both boxes share one
			// array. Value must be the same array type as the slot, or the cast throws.
			int intVar = Brain.StackPt + intParam;
			if(Brain.Stack[intVar] is owlSub.SngValueSq)
			{
				((owlSub.SngValueSq)Brain.Stack[intVar]).Value = ((owlSub.SngValueSq)Value).Value;
			}
			else
			{
				((owlSub.IntValueSq)Brain.Stack[intVar]).Value = ((owlSub.IntValueSq)Value).Value;
			}
		}
		#endregion

		#region ReVariables(owlInterpreter.brainData Brain)
		#region ReVariables()
		/// <summary>
		/// ローカル変数再設定
		/// </summary>
		public void ReVariables(owlInterpreter.brainData Brain)
		{
			// A routine with no variables touches nothing.
			if(LocalCt != 0)
			{
				// The two adjustments cancel, so the fresh slots are written from the current
				// Brain.StackPt; this is the position VariableBaseSet then takes as StackBase, so
				// both must see the same StackPt.
				Brain.StackPt += LocalCt;
				Brain.StackPt -= LocalCt;

				// Each slot gets a new box, so writes by the running routine never reach the
				// templates in subParams.
				for(int i = 0;i < LocalCt;i++)
				{
					if(subParams[i] is owlSub.SngValue)
					{
						Brain.Stack[Brain.StackPt + i] = new owlSub.SngValue();
						// For a parameter the index is negative, so ParamsInitCheck returns false
						// and the slot keeps its default value, ready to receive the argument.
						if(ParamsInitCheck(i - ParamsCt))
						{
							((owlSub.SngValue)Brain.Stack[Brain.StackPt + i]).Value = ((owlSub.SngValue)subParams[i]).Value;
						}
					}
					else if(subParams[i] is owlSub.IntValue)
					{
						Brain.Stack[Brain.StackPt + i] = new owlSub.IntValue();
						if(ParamsInitCheck(i - ParamsCt))
						{
							((owlSub.IntValue)Brain.Stack[Brain.StackPt + i]).Value = ((owlSub.IntValue)subParams[i]).Value;
						}
					}
					else if(subParams[i] is owlSub.SngValueSq)
					{
						Brain.Stack[Brain.StackPt + i] = new owlSub.SngValueSq();
						// A parameter array slot gets a box with no array at all; only true locals
						// get an array of the template's length, filled with zeros unless the
						// template has initial data.
						if(i >= ParamsCt)
						{
							((owlSub.SngValueSq)Brain.Stack[Brain.StackPt + i]).Value = new float[((owlSub.SngValueSq)subParams[i]).Value.Length];
							// Here the index is always at least 0, so ParamsInit is read directly
							// without ParamsInitCheck.
							if(ParamsInit[i - ParamsCt])
							{
								for(int j = 0;j < ((owlSub.SngValueSq)subParams[i]).Value.Length;j++)
								{
									((owlSub.SngValueSq)Brain.Stack[Brain.StackPt + i]).Value[j] = ((owlSub.SngValueSq)subParams[i]).Value[j];
								}
							}
						}
					}
					else if(subParams[i] is owlSub.IntValueSq)
					{
						Brain.Stack[Brain.StackPt + i] = new owlSub.IntValueSq();
						if(i >= ParamsCt)
						{
							((owlSub.IntValueSq)Brain.Stack[Brain.StackPt + i]).Value = new int[((owlSub.IntValueSq)subParams[i]).Value.Length];
							if(ParamsInit[i - ParamsCt])
							{
								for(int j = 0;j < ((owlSub.IntValueSq)subParams[i]).Value.Length;j++)
								{
									((owlSub.IntValueSq)Brain.Stack[Brain.StackPt + i]).Value[j] = ((owlSub.IntValueSq)subParams[i]).Value[j];
								}
							}
						}
					}
					else if(subParams[i] is owlSub.VectorValue)
					{
						Brain.Stack[Brain.StackPt + i] = new owlSub.VectorValue();
						if(ParamsInitCheck(i - ParamsCt))
						{
							((owlSub.VectorValue)Brain.Stack[Brain.StackPt + i]).Value = ((owlSub.VectorValue)subParams[i]).Value;
						}
					}
					else if(subParams[i] is owlSub.LifeValue)
					{
						// A new LifeValue starts as the empty reference (-1,-1,-1) unless the
						// template carries initial IDs.
						Brain.Stack[Brain.StackPt + i] = new owlSub.LifeValue();
						if(ParamsInitCheck(i - ParamsCt))
						{
							((owlSub.LifeValue)Brain.Stack[Brain.StackPt + i]).Value = ((owlSub.LifeValue)subParams[i]).Value;
						}
					}
				}
			}
		}
		/// <summary>
		/// Maps a variable index that has already had ParamsCt subtracted; negative indices are
		/// parameters, which never carry initial data.
		/// </summary>
		private bool ParamsInitCheck(int Index)
		{
			if(Index < 0){return false;}
			return ParamsInit[Index];
		}
		#endregion
		#region VariableBaseSet(owlInterpreter.brainData Brain)
		/// <summary>
		/// この関数のコンテクストに入る
		/// </summary>
		/// <param name="Brain"></param>
		/// <returns></returns>
		public int VariableBaseSet(owlInterpreter.brainData Brain)
		{
			// The previous base is returned so the caller can hand it back to VariableBaseFree.
			// This lets the same routine be entered again while an earlier activation is still
			// live.
			int Ret = StackBase;
			StackBase = Brain.StackPt;
			// Reserves the routine's slots, so anything pushed afterwards lands above this
			// activation's variables.
			Brain.StackPt += LocalCt;
			return Ret;
		}
		#endregion
		#region VariableBaseFree
		/// <summary>
		/// このコンテクストを出る（呼出し側：再開）
		/// </summary>
		/// <param name="Brain"></param>
		/// <param name="OldStackBase"></param>
		public void VariableBaseFree(owlInterpreter.brainData Brain,int OldStackBase)
		{
			// This must receive the value VariableBaseSet returned, and calls must pair up in
			// last-in, first-out order, or StackBase and Brain.StackPt stop matching the caller's
			// frame.
			StackBase = OldStackBase;
			Brain.StackPt -= LocalCt;
		}
		#endregion	
		#endregion

		#region Load
		#region Load(owlCmd cmdSub,BinaryReader fr)
		/// <summary>
		/// DATファイルからSub情報を抜き出し
		/// </summary>
		/// <param name="cmdSub"></param>
		/// <param name="fr"></param>
		public void Load(owlCmd cmdSub,BinaryReader fr)
		{
			owlCmd cmdVal;
			int intWork,j,i,k;

			// A command outside these eight leaves mSubType at its current value, which for a new
			// object is subGeneral.
			switch(cmdSub)
			{
				case owlCmd.SUB_GENERAL:
					mSubType = owlSub.LType.subGeneral;
					break;
				case owlCmd.SUB_ROUTINE:
					mSubType = owlSub.LType.subRoutine;
					break;
				case owlCmd.ACTION_ROUTINE:
					mSubType = owlSub.LType.actionRoutine;
					break;
				case owlCmd.MSG_ROUTINE:
					mSubType = owlSub.LType.msgRoutine;
					break;
				case owlCmd.FUN_INT:
					mSubType = owlSub.LType.Int;
					break;
				case owlCmd.FUN_FLOAT:
					mSubType = owlSub.LType.Float;
					break;
				case owlCmd.FUN_VECTOR:
					mSubType = owlSub.LType.vector;
					break;
				case owlCmd.FUN_LIFE:
					mSubType = owlSub.LType.life;
					break;
			}

			// The record layout is: an Int16 start position, a byte for the parameter count, a
			// byte for the total variable count, then one type byte and its payload per variable.
			// Both counts are therefore limited to 0..255.
			StartPt = (int)fr.ReadInt16();
			ParamsCt = (int)fr.ReadByte();
			LocalCt = (int)fr.ReadByte();
			// LocalCt counts the parameters too; the allocation below needs LocalCt >= ParamsCt,
			// since a negative size throws.
			subParams = new object[LocalCt];
			ParamsInit = new bool[LocalCt - ParamsCt];

			for(k = 0;k < LocalCt;k++)
			{
				#region ローカル変数作成
				// A type byte that matches no case leaves subParams[k] null and reads no payload.
				cmdVal = (owlCmd)fr.ReadByte();
				switch(cmdVal)
				{
					#region 単精度浮動小数点数取得
					case owlCmd.VAR_FLOAT_INIT:
						subParams[k] = new owlSub.SngValue();
						// Initial-data flags are stored at k - ParamsCt, so each INIT entry must
						// come after the parameters; for a parameter the index would be negative
						// and the write would throw.
						ParamsInit[k - ParamsCt] = true;
						((owlSub.SngValue)subParams[k]).Value = fr.ReadSingle();
						break;
					case owlCmd.VAR_FLOAT:
						subParams[k] = new owlSub.SngValue();
						break;
					#endregion
					#region 整数取得
					case owlCmd.VAR_INT_INIT:
						subParams[k] = new owlSub.IntValue();
						ParamsInit[k - ParamsCt] = true;
						((owlSub.IntValue)subParams[k]).Value = fr.ReadInt32();
						break;
					case owlCmd.VAR_INT:
						subParams[k] = new owlSub.IntValue();
						break;
					#endregion
					#region 単精度配列取得
					case owlCmd.VAR_FLOATSQ_INIT:
						subParams[k] = new owlSub.SngValueSq();
						ParamsInit[k - ParamsCt] = true;
						// The array length comes from one byte (0..255), followed by that many
						// Single values.
						intWork = (int)fr.ReadByte();
						((owlSub.SngValueSq)subParams[k]).Value = new float[intWork];
						for(j = 0;j < intWork;j++)
						{
							((owlSub.SngValueSq)subParams[k]).Value[j] = fr.ReadSingle();
						}
						break;
					case owlCmd.VAR_FLOATSQ:
						subParams[k] = new owlSub.SngValueSq();
						// A parameter array has no length in the stream, since ReVariables leaves
						// its box empty. Only a true local reads a length byte here and gets a
						// zero-filled array.
						if(k >= ParamsCt)
						{
							intWork = (int)fr.ReadByte();
							((owlSub.SngValueSq)subParams[k]).Value = new float[intWork];
						}
						break;
					#endregion
					#region 整数配列取得
					case owlCmd.VAR_INTSQ_INIT:
						subParams[k] = new owlSub.IntValueSq();
						ParamsInit[k - ParamsCt] = true;
						intWork = (int)fr.ReadByte();
						((owlSub.IntValueSq)subParams[k]).Value = new int[intWork];
						for(i = 0;i < intWork;i++)
						{
							((owlSub.IntValueSq)subParams[k]).Value[i] = fr.ReadInt32();
						}
						break;
					case owlCmd.VAR_INTSQ:
						subParams[k] = new owlSub.IntValueSq();
						if(k >= ParamsCt)
						{
							intWork = (int)fr.ReadByte();
							((owlSub.IntValueSq)subParams[k]).Value = new int[intWork];
						}
						break;
					#endregion
					#region ベクトル取得
					case owlCmd.VAR_VECTOR_INIT:
						subParams[k] = new owlSub.VectorValue();
						ParamsInit[k - ParamsCt] = true;
						((owlSub.VectorValue)subParams[k]).Value.X = fr.ReadSingle();
						((owlSub.VectorValue)subParams[k]).Value.Y = fr.ReadSingle();
						((owlSub.VectorValue)subParams[k]).Value.Z = fr.ReadSingle();
						break;
					case owlCmd.VAR_VECTOR:
						subParams[k] = new owlSub.VectorValue();
						break;
					#endregion
					#region 生物ID取得
					// The IDs are stored as Int32 values in the stream and are widened to float
					// inside the Vector3.
					case owlCmd.VAR_LIFE_INIT:
						subParams[k] = new owlSub.LifeValue();
						ParamsInit[k - ParamsCt] = true;
						((owlSub.LifeValue)subParams[k]).Value.X = fr.ReadInt32();
						((owlSub.LifeValue)subParams[k]).Value.Y = fr.ReadInt32();
						((owlSub.LifeValue)subParams[k]).Value.Z = fr.ReadInt32();
						break;
					// Setting -1 explicitly repeats what the LifeValue constructor already did, so
					// the empty reference does not depend on that constructor.
					case owlCmd.VAR_LIFE:
						subParams[k] = new owlSub.LifeValue();
						((owlSub.LifeValue)subParams[k]).Value.X = -1;
						((owlSub.LifeValue)subParams[k]).Value.Y = -1;
						((owlSub.LifeValue)subParams[k]).Value.Z = -1;
						break;
					#endregion
				}
				#endregion
			}
			return;
		}
		#endregion
		#endregion
	}
}
}
