/*
 * Holds one loaded sub program: Load reads its kind, its typed parameter and local slots and its
 * code bytes, and exposes the code through a MemoryStream and BinaryReader whose position serves
 * as the program counter. Variables live in one growing object array of typed boxes, where the
 * first LocalCt slots are a template and each call pushes a frame of LocalCt fresh slots after it.
 * A call runs ReVariables, then setParamCore or setParamSq to fill parameters, then
 * VariableBaseSet to move the base onto the new frame. getValue and setValue address the current
 * frame, and VariableBaseFree pops it. ParamsKeep, SaveKeep and OpenKeep copy, write and restore
 * the slots above the template.
 */
using System;
using System.IO;
using System.Drawing;	/// To use Point
using System.Windows.Forms;	/// To use Messagebox
using Microsoft.DirectX;
using Direct3D=Microsoft.DirectX.Direct3D;
using Lib = Planet.Lib;


namespace Planet.ALife
{
	/// <summary>
	/// Within each frame of LocalCt slots, the first ParamsCt are parameters and the rest are
	/// locals; ParamsInit and ParamsInitCheck number the locals from zero.
	/// </summary>
	class ladySub
	{
		// Variables
		private LType mSubType;	/// Type of sub program
		/// <summary>
		/// Code bytes of the sub; for a general sub the preview code follows at PreviewProgramCt.
		/// CloneGeneral shares this stream, so clones share one position.
		/// </summary>
		private MemoryStream mProgram;	/// Sub program
		public BinaryReader Br;
		/// <summary>
		/// Set only by Load for a general sub, to the length of the main code, which is the offset
		/// where the appended preview code begins.
		/// </summary>
		public int PreviewProgramCt;	/// Preview program count

		// Parameters and Local variables
		private object[] Params;	/// Local variable and parameter

		#region -Params
		/// <summary>
		/// One flag per local slot (LocalCt - ParamsCt entries), true when Load read an initial
		/// value; ReVariables copies only flagged values into new frames.
		/// </summary>
		private bool[] ParamsInit;	/// Params
		/// <summary>
		/// Number of parameter slots at the start of each frame, counted within LocalCt.
		/// </summary>
		private int ParamsCt;		/// Params Count
		#endregion
		/// <summary>
		/// Frame size: parameters plus locals, so it is also the template length. Example: 2
		/// parameters and 3 locals give LocalCt 5.
		/// </summary>
		private int LocalCt;		/// Local variables count

		#region -HiddenVariables
		/// <summary>
		/// Index in Params of the current frame's first slot; 0 addresses the template, and each
		/// VariableBaseSet adds LocalCt.
		/// </summary>
		private int mintVariableSt;
		#endregion

		public bool boolGroup;		/// Boolean group
		public int GroupCommandPt;	/// Group command address

		public Physical Physical;		/// Physical param
		/// <summary>
		/// Reading or setting this moves the shared stream, so Br reads continue from the new
		/// position.
		/// </summary>
		public int ProgramCt	/// Program count
		{
			get { return (int)mProgram.Position; }
			set { mProgram.Position = value; }
		}
		/// <summary>
		/// Deep copies the slot boxes and arrays but shares mProgram and Br with this sub, so
		/// reading through the clone moves this sub's program counter too. Physical is not copied.
		/// </summary>
		public ladySub CloneGeneral()
		{
			ladySub lSub = new ladySub();
			lSub.mSubType = mSubType;
			lSub.mProgram = mProgram;
			lSub.Br = Br;
			lSub.PreviewProgramCt = PreviewProgramCt;
			lSub.Params = new object[Params.Length];
			for(int j = 0 ; j < Params.Length; j++)
			{
				if(Params[j] is SngValue)
				{
					lSub.Params[j] = new SngValue();
					((SngValue)lSub.Params[j]).Value = ((SngValue)Params[j]).Value;
				}
				else if(Params[j] is IntValue)
				{
					lSub.Params[j] = new IntValue();
					((IntValue)lSub.Params[j]).Value = ((IntValue)Params[j]).Value;
				}
				else if(Params[j] is SngValueSq)
				{
					lSub.Params[j] = new SngValueSq();
					((SngValueSq)lSub.Params[j]).Value = new float[((SngValueSq)Params[j]).Value.Length];
					for(int k = 0 ; k < ((SngValueSq)Params[j]).Value.Length ; k++)
					{
						((SngValueSq)lSub.Params[j]).Value[k] = ((SngValueSq)Params[j]).Value[k];
					}
				}
				else
				{
					// Any slot that is not one of the other three kinds is taken as an int array.
					lSub.Params[j] = new IntValueSq();
					((IntValueSq)lSub.Params[j]).Value = new int[((IntValueSq)Params[j]).Value.Length];
					for(int k = 0 ; k < ((IntValueSq)Params[j]).Value.Length ; k++)
					{
						((IntValueSq)lSub.Params[j]).Value[k] = ((IntValueSq)Params[j]).Value[k];
					}
				}
			}
			lSub.ParamsInit = new bool[ParamsInit.Length];
			for(int j = 0; j < ParamsInit.Length; j++)
			{
				lSub.ParamsInit[j] = ParamsInit[j];
			}
			lSub.ParamsCt = ParamsCt;
			lSub.LocalCt = LocalCt;
			lSub.mintVariableSt = mintVariableSt;
			lSub.boolGroup = boolGroup;
			lSub.GroupCommandPt = GroupCommandPt;
			return lSub;
		}
		/// <summary>
		/// Reads a record written by SaveKeep, restores it into the slots from LocalCt onward, then
		/// returns fresh copies of those slots in Keep. Values are applied only while header
		/// counts, types and array lengths match.
		/// </summary>
		public void OpenKeep(BinaryReader r, ref object[] Keep)
		{
			LType eValueType;
			int SavedParamCt, SavedLocalCt, n,j;
			bool boolMismatch = false;

			/// Parameter ct [i :: Difference position[Next: Local Ct]]
			SavedParamCt = r.ReadInt32();

			/// Local variable ct [i]
			SavedLocalCt = r.ReadInt32();
		
			// Restore only when the stored slot count and frame size both equal the current ones;
			// otherwise the else branch reads and discards the record so the reader ends just past
			// it.
			if(Params.Length == SavedParamCt && this.LocalCt == SavedLocalCt)
			{
				/// Params [byte array]
				for(int i = this.LocalCt; i < Params.Length;i ++)
				{
					/// I type [enum]
					eValueType = (LType)r.ReadInt32();
					// After the first type or length mismatch boolMismatch stays true, so every
					// later entry is read but not applied; values applied before it are kept.
					switch(eValueType)
					{
						case LType.Float:
							/// I value [f]
							if(boolMismatch || getValueType(i) != eValueType)
							{
								r.ReadSingle();
								boolMismatch = true;
							}
							else
							{
								((SngValue)Params[i]).Value = r.ReadSingle();
							}
							break;
						case LType.Int:
							/// I value [i]
							if(boolMismatch || getValueType(i) != eValueType)
							{
								r.ReadInt32();
								boolMismatch = true;
							}
							else
							{
								((IntValue)Params[i]).Value = r.ReadInt32();
							}
							break;
						case LType.floatSq:
							/// I count [byte]
							n = r.ReadInt32();
							// The count is read before the type check because the elements must be
							// consumed in either case.
							if(boolMismatch || getValueType(i) != eValueType)
							{
								for(j = 0; j < n; j++)
								{
									r.ReadSingle();
								}
								boolMismatch = true;
							}
							else
							{
								// A length mismatch is treated like a type mismatch: no element is
								// written, so a slot is never partially overwritten.
								if(boolMismatch || ((SngValueSq)Params[i]).Value.Length != n)
								{
									for(j = 0; j < n; j++)
									{
										r.ReadSingle();
									}
									boolMismatch = true;
								}
								else
								{
									/// I Values [I count f]
									for(j = 0; j < ((SngValueSq)Params[i]).Value.Length; j++)
									{
										((SngValueSq)Params[i]).Value[j] = r.ReadSingle();
									}
								}
							}
							break;
						case LType.intSq:
							/// I count [byte]
							n = r.ReadInt32();
							if(boolMismatch || getValueType(i) != eValueType)
							{
								for(j = 0; j < n; j++)
								{
									r.ReadInt32();
								}
								boolMismatch = true;
							}
							else
							{
								if(boolMismatch || ((IntValueSq)Params[i]).Value.Length != n)
								{
									for(j = 0; j < n; j++)
									{
										r.ReadInt32();
									}
									boolMismatch = true;
								}
								else
								{
									/// I Values [I count i]
									for(j = 0; j < ((IntValueSq)Params[i]).Value.Length; j++)
									{
										((IntValueSq)Params[i]).Value[j] = r.ReadInt32();
									}
								}
							}
							break;
					}
				}
			}
			else
			{
				/// Params [byte array]
				for (int i = SavedLocalCt; i < SavedParamCt; i++)
				{
					/// I type [enum]
					eValueType = (LType)r.ReadInt32();
					// The entry count here is SavedParamCt - SavedLocalCt, the count the writer
					// put after the header.
					switch(eValueType)
					{
						case LType.Float:
							/// I value [f]
							r.ReadSingle();
							break;
						case LType.Int:
							/// I value [i]
							r.ReadInt32();
							break;
						case LType.floatSq:
							/// I count [byte]
							n = r.ReadInt32();

							for (j = 0; j < n; j++)
							{
								/// I Values [I count f]
								r.ReadSingle();
							}
							break;
						case LType.intSq:
							/// I count [byte]
							n = r.ReadInt32();

							for (j = 0; j < n; j++)
							{
								r.ReadInt32();
							}
							break;
					}
				}
			}

			// Keep reflects the live slots after the read, whether or not anything was applied.
			Keep = ParamsKeep();

		}
		/// <summary>
		/// Writes Params.Length and LocalCt, then each Keep entry as an Int32 LType tag followed by
		/// its value, or by an Int32 count and that many elements for arrays. OpenKeep reads back
		/// first-header minus second-header entries, so Keep must hold Params.Length - LocalCt
		/// entries for the stream to stay aligned. Example: LocalCt 3 with one pushed frame gives
		/// Params.Length 6 and 3 entries.
		/// </summary>
		public void SaveKeep(BinaryWriter w, object[] Keep)
		{
			/// Parameter ct [i :: Difference position[Next: Local Ct]]
			w.Write(Params.Length);

			/// Local variable ct [i]
			w.Write(LocalCt);

			/// Params [byte array]
			for (int i = 0; i < Keep.Length; i++)
			{
				// The tag is chosen by the runtime class of each box; anything else is written as
				// an int array.
				if(Keep[i] is SngValue)
				{
					w.Write((int)LType.Float);

					/// I values [f]
					w.Write(((SngValue)Keep[i]).Value);
				}
				else if(Keep[i] is IntValue)
				{
					w.Write((int)LType.Int);

					/// I values [i]
					w.Write(((IntValue)Keep[i]).Value);
				}
				else if(Keep[i] is SngValueSq)
				{
					w.Write((int)LType.floatSq);

					/// I count [byte]
					w.Write(((SngValueSq)Keep[i]).Value.Length);
					for (int j = 0; j < ((SngValueSq)Keep[i]).Value.Length; j++)
					{
						/// I Values [I count f]
						w.Write(((SngValueSq)Keep[i]).Value[j]);
					}
				}
				else
				{
					w.Write((int)LType.intSq);

					/// I count [byte]
					w.Write(((IntValueSq)Keep[i]).Value.Length);
					for (int j = 0; j < ((IntValueSq)Keep[i]).Value.Length; j++)
					{
						/// I Values [I count i]
						w.Write(((IntValueSq)Keep[i]).Value[j]);
					}
				}
			}
		}
		/// <summary>
		/// Copies each slot from index LocalCt to the end of Params, skipping the template, into an
		/// array of size LocalCt at index i - LocalCt. With one pushed frame these are exactly its
		/// LocalCt slots; with none every entry stays null.
		/// </summary>
		public object[] ParamsKeep()
		{
			/// Make parameter copies
			object[] lKeep = new object[LocalCt];
			for (int i = LocalCt; i < Params.Length; i++)
			{
				if(Params[i] is SngValue)
				{
					lKeep[i - LocalCt] = new SngValue();

					/// I values [f]
					((SngValue)lKeep[i - LocalCt]).Value = ((SngValue)Params[i]).Value;
				}
				else if(Params[i] is IntValue)
				{
					lKeep[i - LocalCt] = new IntValue();

					/// I values [i]
					((IntValue)lKeep[i - LocalCt]).Value = ((IntValue)Params[i]).Value;
				}
				else if(Params[i] is SngValueSq)
				{
					lKeep[i - LocalCt] = new SngValueSq();

					/// I count [byte]
					((SngValueSq)lKeep[i - LocalCt]).Value = new float[((SngValueSq)Params[i]).Value.Length];
					for (int j = 0; j < ((SngValueSq)Params[i]).Value.Length; j++)
					{
						/// I Values [I count f]
						((SngValueSq)lKeep[i - LocalCt]).Value[j] = ((SngValueSq)Params[i]).Value[j];
					}
				}
				else
				{
					lKeep[i - LocalCt] = new IntValueSq();

					/// I count [byte]
					((IntValueSq)lKeep[i - LocalCt]).Value = new int[((IntValueSq)Params[i]).Value.Length];
					for (int j = 0; j < ((IntValueSq)Params[i]).Value.Length; j++)
					{
						/// I Values [I count i]
						((IntValueSq)lKeep[i - LocalCt]).Value[j] = ((IntValueSq)Params[i]).Value[j];
					}
				}
			}
			return lKeep;
		}
		/// <summary>
		/// Kind set by Load from the sub command; LType serves both as sub kind and as value type.
		/// </summary>
		public LType SubType
		{
			get{return mSubType;}
		}
		public int paramCount
		{
			get{return ParamsCt;}
		}
		public int localCount
		{
			get{return LocalCt;}
		}
		/// <summary>
		/// Mutable boxes, so a slot is updated in place and can be shared by reference, as getSq
		/// returns the box itself.
		/// </summary>
		private class SngValue
		{
			public float Value;
		}
		private class IntValue
		{
			public int Value;
		}
		private class SngValueSq
		{
			public float[] Value;
		}
		private class IntValueSq
		{
			public int[] Value;
		}
		/// <summary>
		/// Indexes Params directly without adding mintVariableSt, so intVar is an absolute slot
		/// index; any box not of the first three kinds reports intSq.
		/// </summary>
		public LType getValueType(int intVar)
		{
			if(Params[intVar] is SngValue)
			{
				return LType.Float;
			}
			else if(Params[intVar] is IntValue)
			{
				return LType.Int;
			}
			else if(Params[intVar] is SngValueSq)
			{
				return LType.floatSq;
			}
			return LType.intSq;
			
		}
		/// <summary>
		/// Writes a scalar in the current frame; returns false on success and true when the slot
		/// holds an array. For an int slot Convert.ToInt32 rounds to nearest with ties to even and
		/// the rounded number is written back to Value: 2.5 becomes 2, 3.7 becomes 4.
		/// </summary>
		public bool setValue(int intVar, ref float Value)
		{
			intVar += mintVariableSt;
			if(Params[intVar] is SngValue)
			{
				((SngValue)Params[intVar]).Value = Value;
				return false;
			}
			else if(Params[intVar] is IntValue)
			{
				((IntValue)Params[intVar]).Value = Convert.ToInt32(Value);
				Value = ((IntValue)Params[intVar]).Value;
				return false;
			}
			return true;
		}
		/// <summary>
		/// Same return convention for one element of an array slot; an out-of-range index, a null
		/// array or a failed conversion is caught and also returns true.
		/// </summary>
		public bool setValueSq(int intVar, int intSq, ref float Value)
		{
			try
			{
				intVar += mintVariableSt;
				if(Params[intVar] is SngValueSq)
				{
					((SngValueSq)Params[intVar]).Value[intSq] = Value;
					return false;
				}
				else if(Params[intVar] is IntValueSq)
				{
					((IntValueSq)Params[intVar]).Value[intSq] = Convert.ToInt32(Value);
					Value = ((IntValueSq)Params[intVar]).Value[intSq];
					return false;
				}
			}
			catch
			{
				return true;
			}
			return true;
		}
		/// <summary>
		/// Returns true, leaving Value unchanged, when the slot holds an array.
		/// </summary>
		public bool getValue(int intVar, ref float Value)
		{
			intVar += mintVariableSt;
			if(Params[intVar] is SngValue)
			{
				Value = ((SngValue)Params[intVar]).Value;
				return false;
			}
			else if(Params[intVar] is IntValue)
			{
				Value = ((IntValue)Params[intVar]).Value;
				return false;
			}
			return true;
		}
		/// <summary>
		/// Any exception while reading the element returns true with Value unchanged.
		/// </summary>
		public bool getValueSq(int intVar, int intSq, ref float Value)
		{
			try
			{
				intVar += mintVariableSt;
				if(Params[intVar] is SngValueSq)
				{
					Value = ((SngValueSq)Params[intVar]).Value[intSq];
					return false;
				}
				else if(Params[intVar] is IntValueSq)
				{
					Value = ((IntValueSq)Params[intVar]).Value[intSq];
					return false;
				}
			}
			catch
			{
				return true;
			}
			return true;
		}

		/// <summary>
		/// Addresses the frame above the current base, at mintVariableSt + LocalCt, so it must run
		/// after ReVariables and before VariableBaseSet. Any slot that is not a float box is cast
		/// as an int box.
		/// </summary>
		public void setParamCore(int intParam, float Value)
		{
			int intVar = mintVariableSt + LocalCt + intParam;
			if(Params[intVar] is SngValue)
			{
				((SngValue)Params[intVar]).Value = Value;
			}
			else
			{
				((IntValue)Params[intVar]).Value = Convert.ToInt32(Value);
			}
		}
		/// <summary>
		/// Returns the box itself, not a copy, so changes through it reach this slot.
		/// </summary>
		public object getSq(int intVar)
		{
			intVar += mintVariableSt;
			return Params[intVar];
		}
		/// <summary>
		/// Assigns the caller's array reference, not a copy, so the parameter shares elements with
		/// the argument; this fills the null Value that ReVariables leaves in parameter array
		/// slots.
		/// </summary>
		public void setParamSq(int intParam, object Value)
		{
			int intVar = mintVariableSt + LocalCt + intParam;
			if(Params[intVar] is SngValueSq)
			{
				((SngValueSq)Params[intVar]).Value = ((SngValueSq)Value).Value;
			}
			else
			{
				((IntValueSq)Params[intVar]).Value = ((IntValueSq)Value).Value;
			}
		}
		/// <summary>
		/// Pushes a new frame: grows Params by LocalCt slots starting at mintVariableSt + LocalCt
		/// and fills each with a fresh box of the template's type. Example: LocalCt 3 and base 0
		/// give Params length 6 with the new frame at 3 to 5; after VariableBaseSet the base is 3.
		/// </summary>
		public void ReVariables()
		{
			// Precheck: If none, jump
			if(LocalCt == 0)
			{
				return;
			}
			/// Enlarge Params
			int intSpan = mintVariableSt + LocalCt;
			// Resizing to intSpan + LocalCt expects Params to end at intSpan, that is, the frame
			// at the base is the last one.
			Array.Resize(ref Params, intSpan + LocalCt);
			/// Reset local variables
			for(int i = 0; i < LocalCt; i++)
			{
				// New boxes are created so frames never share a box with the template or with each
				// other.
				if(Params[i] is SngValue)
				{
					/// Protect memory allocation bug
					Params[intSpan + i] = new SngValue();
					// i - ParamsCt is negative for parameters, so ParamsInitCheck returns false
					// and parameters start at zero until setParamCore fills them.
					if(ParamsInitCheck(i - ParamsCt))
					{
						((SngValue)Params[intSpan + i]).Value = ((SngValue)Params[i]).Value;
						continue;
					}
				}
				else if(Params[i] is IntValue)
				{
					/// Protect memory allocation bug
					Params[intSpan + i] = new IntValue();
					if(ParamsInitCheck(i - ParamsCt))
					{
						((IntValue)Params[intSpan + i]).Value = ((IntValue)Params[i]).Value;
						continue;
					}
				}
				else if(Params[i] is SngValueSq)
				{
					Params[intSpan + i] = new SngValueSq();
					// Parameter array slots get no array here; setParamSq supplies it. Locals get
					// a new array of the template length, zero-filled unless flagged.
					if(i >= ParamsCt)
					{
						((SngValueSq)Params[intSpan + i]).Value = new float[((SngValueSq)Params[i]).Value.Length];
						if(ParamsInit[i - ParamsCt])
						{
							/// Clone variables [short]
							for(int j = 0; j < ((SngValueSq)Params[i]).Value.Length; j++)
							{
								((SngValueSq)Params[intSpan + i]).Value[j] = ((SngValueSq)Params[i]).Value[j];
							}
						}
					}
				}
				else
				{
					Params[intSpan + i] = new IntValueSq();
					if(i >= ParamsCt)
					{
						((IntValueSq)Params[intSpan + i]).Value = new int[((IntValueSq)Params[i]).Value.Length];
						if(ParamsInit[i - ParamsCt])
						{
							/// Clone variables [short]
							for(int j = 0; j < ((IntValueSq)Params[i]).Value.Length; j++)
							{
								((IntValueSq)Params[intSpan + i]).Value[j] = ((IntValueSq)Params[i]).Value[j];
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Negative indexes are parameter slots, which have no init flag.
		/// </summary>
		private bool ParamsInitCheck(int Index)
		{
			if(Index < 0)
			{
				return false;
			}
			return ParamsInit[Index];
		}
		/// <summary>
		/// Rewinds the program to its start and moves the base onto the frame ReVariables pushed.
		/// With LocalCt 0 no frame was pushed and the base stays.
		/// </summary>
		public void VariableBaseSet()
		{
			/// Reset program memory
			ProgramCt = 0;
			/// Move variable points
			if(LocalCt != 0)
			{
				mintVariableSt += LocalCt;
			}
		}

		/// <summary>
		/// Pops the current frame by truncating Params to the base, then moves the base back by
		/// LocalCt to the caller's frame.
		/// </summary>
		public void VariableBaseFree()
		{
			/// Variable base free (retracting variable pointers)
			if(LocalCt != 0)
			{
				/// Cutting local variables
				Array.Resize(ref Params, mintVariableSt);
				mintVariableSt -= LocalCt;
			}
		}
		/// <summary>
		/// Reads one sub definition: kind-specific data, then a byte parameter count and a byte
		/// slot count, each slot's type tag with any initial values, then an Int16 code length and
		/// the code bytes.
		/// </summary>
		public void Load(Lib.ladyCmd cmdSub, BinaryReader fr)
		{
			Lib.ladyCmd cmdType;
			int ArrayCt,j;
			byte[] byteArray;

			switch (cmdSub)
			{
				case Lib.ladyCmd.SUB_GENERAL:
					/// Sub general
					mSubType = LType.subGeneral;
					break;
				case Lib.ladyCmd.SUB_ROUTINE:
					/// Routine
					mSubType = LType.subRoutine;
					break;
				// Only a separator carries data before the counts: six Single values read into
				// Physical in this order.
				case Lib.ladyCmd.SUB_SEPARATOR:
					/// Separator
					mSubType = LType.separator;

					/// Force
					Physical.Gravity = fr.ReadSingle();
					Physical.Elasticity = fr.ReadSingle();
					Physical.Resist = fr.ReadSingle();
					Physical.Friction = fr.ReadSingle();
					Physical.StopFriction = fr.ReadSingle();
					Physical.Cling = fr.ReadSingle();
					
					break;
				case Lib.ladyCmd.SUB_FLEXOR:
					/// Flexor (V3.0.2.379-)
					mSubType = LType.flexor;
					break;
				case Lib.ladyCmd.FUN_INT:
					/// Int function
					mSubType = LType.Int;
					
					break;
				case Lib.ladyCmd.FUN_FLOAT:
					/// Float function
					mSubType = LType.Float;
					
					break;
			}

			/// Parameter ct
			ParamsCt = fr.ReadByte();

			/// Local variable ct
			LocalCt = fr.ReadByte();
			// Params starts as the template frame alone, so base 0 addresses it.
			Params = new object[LocalCt];
			// One init flag per local; an _INIT tag at slot i sets flag i - ParamsCt.
			ParamsInit = new bool[LocalCt - ParamsCt];
			for(int i = 0; i < LocalCt ; i++)
			{
				cmdType = (Lib.ladyCmd)fr.ReadByte();
				switch (cmdType)
				{
					case Lib.ladyCmd.VAR_FLOAT_INIT:
						Params[i] = new SngValue();
						ParamsInit[i - ParamsCt] = true;
						((SngValue)Params[i]).Value = fr.ReadSingle();
						continue;
					case Lib.ladyCmd.VAR_FLOAT:
						Params[i] = new SngValue();
						continue;
					case Lib.ladyCmd.VAR_INT_INIT:
						Params[i] = new IntValue();
						ParamsInit[i - ParamsCt] = true;
						((IntValue)Params[i]).Value = fr.ReadInt32();
						continue;
					case Lib.ladyCmd.VAR_INT:
						Params[i] = new IntValue();
						continue;
					case Lib.ladyCmd.VAR_FLOATSQ_INIT:
						Params[i] = new SngValueSq();
						ParamsInit[i - ParamsCt] = true;
						ArrayCt = fr.ReadByte();
						((SngValueSq)Params[i]).Value = new float[ArrayCt];
						for(j = 0; j < ArrayCt ; j++)
						{
							((SngValueSq)Params[i]).Value[j] = fr.ReadSingle();
						}
						continue;
					case Lib.ladyCmd.VAR_FLOATSQ:
						Params[i] = new SngValueSq();
						// Only local arrays carry a length byte; a parameter array has no length
						// in the stream and keeps a null Value.
						if(i >= ParamsCt)
						{
							ArrayCt = fr.ReadByte();
							((SngValueSq)Params[i]).Value = new float[ArrayCt];
						}
						continue;
					case Lib.ladyCmd.VAR_INTSQ_INIT:
						Params[i] = new IntValueSq();
						ParamsInit[i - ParamsCt] = true;
						ArrayCt = fr.ReadByte();
						((IntValueSq)Params[i]).Value = new int[ArrayCt];
						for(j = 0; j < ArrayCt ; j++)
						{
							((IntValueSq)Params[i]).Value[j] = fr.ReadInt32();
						}
						continue;
					case Lib.ladyCmd.VAR_INTSQ:
						Params[i] = new IntValueSq();
						if(i >= ParamsCt)
						{
							ArrayCt = fr.ReadByte();
							((IntValueSq)Params[i]).Value = new int[ArrayCt];
						}
						continue;
				}
			}
			
			/// Code length program
			ArrayCt = fr.ReadInt16();
			byteArray = new byte[ArrayCt];
			
			/// Code program data
			fr.Read(byteArray, 0 , ArrayCt);
			// A general sub has a second Int16-prefixed block appended after the main code, and
			// PreviewProgramCt records where it starts. Example: 40 main bytes and 12 preview
			// bytes give a 52-byte program with preview at 40.
			if(mSubType == LType.subGeneral)
			{
				PreviewProgramCt = ArrayCt;
				int lintPrvLength = fr.ReadInt16();
				Array.Resize(ref byteArray, ArrayCt + lintPrvLength);
				fr.Read(byteArray, ArrayCt , lintPrvLength);
			}
			
			// The reader wraps the whole buffer, so ProgramCt positions count from the start of
			// the main code.
			mProgram = new MemoryStream(byteArray);
			Br = new BinaryReader(mProgram);
		}
		#region -LType
		/// <summary>
		/// SaveKeep writes these values as Int32 tags, so reordering them changes the stored
		/// format.
		/// </summary>
		public enum LType:int
		{
			subGeneral,
			subRoutine,
			separator,
			flexor,
			Int,
			Float,
			intSq,
			floatSq,
		}
		#endregion		
	}
}
