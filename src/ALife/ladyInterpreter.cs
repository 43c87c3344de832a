/*
 * Interprets compiled programs read from a binary stream. Load splits the stream into ladySub
 * units, and Run, TimerEventProcessor, RunSeparator and RunFlexor each pick a unit and hand it to
 * Execute. Execute walks statement bytes, calling itself for loop and branch bodies and calling
 * RunSub for sub calls, while popSingle evaluates each postfix expression on a 30-slot ring stack
 * and returns one value. Drawing, separator and flexor commands go to the ladyGraphicsPanel held
 * in mladyGrap, which also supplies and receives system variables. A shared flag, mboolException,
 * records errors and stop requests; Run resets it, and loops check it so that a run unwinds once
 * it is set.
 */
using System.IO;
using static Planet.Lib;
namespace Planet.ALife
{
	/// <summary>
	/// State such as mladyGrap, the value stack and the mode flags lives in fields rather than
	/// locals, so each public entry point first points mladyGrap at the panel it serves.
	/// </summary>
	internal class ladyInterpreter
	{
		/// <summary>
		/// Does nothing; subs arrive only through Load, and until then mcolSub and genSub are null.
		/// </summary>
		public ladyInterpreter() 
	    {
	    }
	
		/// <summary>
		/// Snapshot that GeneralKeep fills with the panel state as it stood when Run began: the
		/// previous animation time, the main flag and the three arguments.
		/// </summary>
		internal struct keepParams
		{
			internal bool boolMain;
			internal float AnimationTime;
			internal float Arg0;
			internal float Arg1;
			internal float Arg2;
			/// <summary>
			/// Set only when the saved animation time is nonzero; otherwise it keeps whatever the
			/// caller's struct already held.
			/// </summary>
			internal object [] Params;
		}

		/// <summary>
		/// Size of the ring used by pushV and popV; indices run from 0 to 29, so the last element
		/// of msngData is never touched.
		/// </summary>
		private const int CALSTACKMAX = 30;


		/// <summary>
		/// All loaded subs in stream order; a sub number byte in the program indexes straight into
		/// this array.
		/// </summary>
		private ladySub [] mcolSub;
		private float [] msngData = new float[CALSTACKMAX+1];
		/// <summary>
		/// Panel that the current run draws on and reads system variables from; every public entry
		/// point reassigns it.
		/// </summary>
		private ladyGraphicsPanel mladyGrap;

		/// <summary>
		/// The sub tagged SUB_GENERAL in the stream; it is never executed itself, and each panel
		/// instead gets its own CloneGeneral copy.
		/// </summary>
		internal ladySub genSub;


		/// <summary>
		/// Current nesting depth of Execute; above 1500 the run is stopped as failed.
		/// </summary>
		private int mintStackCt;
		/// <summary>
		/// Error or stop flag; when it is set, Execute returns at its next check and the enclosing
		/// loops unwind.
		/// </summary>
		private bool mboolException;
		/// <summary>
		/// True only while RunSeparator runs a sub; it switches Execute, popSingle and
		/// SetSystemVariable to the separator commands and the Real system values.
		/// </summary>
		private bool mboolSeparator;
		/// <summary>
		/// True only while RunFlexor runs a sub; behaves like separator mode but without the
		/// separator-only commands and variables.
		/// </summary>
		private bool mboolFlexor;
		/// <summary>
		/// Physical taken from the sub started by RunSeparator and passed to cmdSepaMove by the
		/// MOVE command.
		/// </summary>
		private Physical SepaPhysical;
		/// <summary>
		/// Index of the top value in msngData.
		/// </summary>
		private int mStackPt;


		/// <summary>
		/// Evaluates one postfix expression from subNow's stream and returns its value. Operands
		/// are pushed, operators pop their inputs and push the result, and ENDD pops the final
		/// value. ATAN2, LERPP and FOLDXY instead read whole nested expressions by calling this
		/// method again; those calls share the same stack and leave it as they found it when
		/// balanced. On an exception or a negative square root it returns 0 with mboolException
		/// set.
		/// </summary>
		private float popSingle(ladySub subNow)
		{
			int intSt;
			float sngVal = 0;
			float w;
			float x;
			float sngData;
			int intVarNum;
			int intSeed;
			ladyCmd cmdName;
			bool boolRunning=true;
	
			try
			{
				while (boolRunning)
				{
					// Each opcode is one byte; an opcode with no case here is ignored, and reading
					// goes on to the next byte.
					ladyCmd ladycmd = (ladyCmd)subNow.Br.ReadByte();
					switch (ladycmd)
					{
						case ladyCmd.SYSTEM_NO:
							//@SYSTEM
							intSt = mStackPt;
							cmdName = (ladyCmd)subNow.Br.ReadByte();
							// Names valid in every mode: random values, the three run arguments
							// and the date-time values.
							switch (cmdName)
							{
								case ladyCmd.RND:
									pushV((float)mladyGrap.Rnd.NextDouble());
									break;
								case ladyCmd.SEED:
									// Rnd.Next() returns a non-negative int, which is pushed as a
									// float and may lose its low digits above 2^24.
									pushV(mladyGrap.Rnd.Next());
									break;
								case ladyCmd.ARG0:
									pushV(mladyGrap.arg0);
									break;
								case ladyCmd.ARG1:
									pushV(mladyGrap.arg1);
									break;
								case ladyCmd.ARG2:
									pushV(mladyGrap.arg2);
									break;
								case ladyCmd.DATETIMEX:
									pushV(mladyGrap.DateTimeX);
									break;
								case ladyCmd.DATETIMEY:
									pushV(mladyGrap.DateTimeY);
									break;
								case ladyCmd.DATETIMEZ:
									pushV(mladyGrap.DateTimeZ);
									break;
							}
							// Nothing has been pushed yet, so the mode-specific names are tried
							// next.
							if (intSt == mStackPt)
							{
								// Separator and flexor code sees the panel's Real values; SUNX
								// through WHERE exist in both groups but read different members.
								if (mboolSeparator || mboolFlexor)
								{
									switch (cmdName)
									{
										case ladyCmd.STEPTIME:
											pushV(mladyGrap.RealStepTime);
											break;
										case ladyCmd.POSX:
											pushV(mladyGrap.RealPosX());
											break;
										case ladyCmd.POSY:
											pushV(mladyGrap.RealPosY());
											break;
										case ladyCmd.POSZ:
											pushV(mladyGrap.RealPosZ());
											break;
										case ladyCmd.WINDX:
											pushV(mladyGrap.RealWindX());
											break;
										case ladyCmd.WINDY:
											pushV(mladyGrap.RealWindY());
											break;
										case ladyCmd.WINDZ:
											pushV(mladyGrap.RealWindZ());
											break;
										case ladyCmd.WINDP:
											pushV(mladyGrap.RealWindP());
											break;
										case ladyCmd.STAA:
											pushV(mladyGrap.RealStaA);
											break;
										case ladyCmd.STAB:
											pushV(mladyGrap.RealStaB);
											break;
										case ladyCmd.BENDROTX:
											pushV(mladyGrap.BendRotX);
											break;
										case ladyCmd.BENDROTY:
											pushV(mladyGrap.BendRotY);
											break;
										case ladyCmd.BENDROTZ:
											pushV(mladyGrap.BendRotZ);
											break;
										case ladyCmd.STRETCH:
											pushV(mladyGrap.RealStretch);
											break;
										case ladyCmd.MORPHTIME:
											pushV(mladyGrap.RealMorphTime);
											break;
										case ladyCmd.FOODCHAIN:
											pushV(mladyGrap.RealFoodChain);
											break;
										case ladyCmd.SUNX:
											pushV(mladyGrap.RealSunX);
											break;
										case ladyCmd.SUNY:
											pushV(mladyGrap.RealSunY);
											break;
										case ladyCmd.SUNZ:
											pushV(mladyGrap.RealSunZ);
											break;
										case ladyCmd.SUNDIAL:
											pushV(mladyGrap.RealSunDial);
											break;
										case ladyCmd.TEMPERATURE:
											pushV(mladyGrap.RealTemperature);
											break;
										case ladyCmd.RAIN:
											pushV(mladyGrap.RealRain);
											break;
										case ladyCmd.SNOW:
											pushV(mladyGrap.RealSnow);
											break;
										case ladyCmd.LATITUDE:
											pushV(mladyGrap.RealLatitude);
											break;
										case ladyCmd.HEIGHT:
											pushV(mladyGrap.RealHeight);
											break;
										case ladyCmd.DEPTH:
											pushV(mladyGrap.RealDepth);
											break;
										case ladyCmd.WHERE:
											pushV(mladyGrap.RealWhere);
											break;
									}
								}
								else
								{
									// Normal drawing mode reads the turtle position, rotation,
									// scale and environment values.
									switch (cmdName)
									{
										case ladyCmd.CURX:
											pushV(mladyGrap.curX());
											break;
										case ladyCmd.CURY:
											pushV(mladyGrap.curY());
											break;
										case ladyCmd.CURZ:
											pushV(mladyGrap.curZ());
											break;
										case ladyCmd.ROTX:
											pushV(mladyGrap.rotX);
											break;
										case ladyCmd.ROTY:
											pushV(mladyGrap.rotY);
											break;
										case ladyCmd.ROTZ:
											pushV(mladyGrap.rotZ);
											break;
										case ladyCmd.SCAX:
											pushV(mladyGrap.scaX());
											break;
										case ladyCmd.SCAY:
											pushV(mladyGrap.scaY());
											break;
										case ladyCmd.SCAZ:
											pushV(mladyGrap.scaZ());
											break;
										case ladyCmd.BENDY:
											pushV(mladyGrap.Bendy);
											break;
										case ladyCmd.TEXTHETA:
											pushV(mladyGrap.TexTheta);
											break;
										case ladyCmd.SUNX:
											pushV(mladyGrap.sunX);
											break;
										case ladyCmd.SUNY:
											pushV(mladyGrap.sunY);
											break;
										case ladyCmd.SUNZ:
											pushV(mladyGrap.sunZ);
											break;
										case ladyCmd.SUNDIAL:
											pushV(mladyGrap.sunDial);
											break;
										case ladyCmd.TEMPERATURE:
											pushV(mladyGrap.Temperature);
											break;
										case ladyCmd.RAIN:
											pushV(mladyGrap.Rain);
											break;
										case ladyCmd.SNOW:
											pushV(mladyGrap.Snow);
											break;
										case ladyCmd.LATITUDE:
											pushV(mladyGrap.Latitude);
											break;
										case ladyCmd.HEIGHT:
											pushV(mladyGrap.Height);
											break;
										case ladyCmd.DEPTH:
											pushV(mladyGrap.Depth);
											break;
										case ladyCmd.WHERE:
											pushV(mladyGrap.Where);
											break;
									}
								} 

								// Speed and APART exist only for separator code. A name that
								// matches no group pushes nothing, so the next operator or ENDD
								// pops whatever was already on the stack.
								if (intSt == mStackPt && mboolSeparator) //@Separator
								{
									switch (cmdName)
									{
										case ladyCmd.APART:
											if (mladyGrap.SepaApart())
											{
												// APART becomes 1 or 0 so that it can feed
												// comparisons and NOTT.
												pushV(1);
											}
											else
											{
												pushV(0);
											}
											break;
										case ladyCmd.SPEEDX:
											pushV(mladyGrap.SepaSpeedX());
											break;
										case ladyCmd.SPEEDY:
											pushV(mladyGrap.SepaSpeedY());
											break;
										case ladyCmd.SPEEDZ:
											pushV(mladyGrap.SepaSpeedZ());
											break;
									}
								}
							} 
							break;

						case ladyCmd.FUNCTION_NO:
							//@FUNCTION
							pushV(RunFunction(subNow));
							break;

						case ladyCmd.VAL_NO:
							// The variable number is a single byte, so this opcode can address at
							// most 256 variables.
							intVarNum = subNow.Br.ReadByte();
							mboolException = subNow.getValue(intVarNum, ref sngVal);
							pushV(sngVal);
							break;

						case ladyCmd.GEN_NO:
							intVarNum = subNow.Br.ReadByte();
							// GEN reads from the panel's copy of the general sub, not from the
							// genSub field of this class.
							mboolException = mladyGrap.genSub.getValue(intVarNum, ref sngVal);
							pushV(sngVal);
							break;

						case ladyCmd.VALSQ_NO:
							intVarNum = subNow.Br.ReadByte();
							// The index was pushed earlier in this expression, and the cast
							// truncates it toward zero, so 2.9 reads element 2.
							mboolException = subNow.getValueSq(intVarNum, (int)popV(), ref sngVal);
							pushV(sngVal);
							break;

						case ladyCmd.GENSQ_NO:
							intVarNum = subNow.Br.ReadByte();
							mboolException = mladyGrap.genSub.getValueSq(intVarNum, (int)popV(), ref sngVal);
							pushV(sngVal);
							break;

						case ladyCmd.NUM_VAL:
							// A literal is stored inline as a four-byte float right after the
							// opcode.
							pushV(subNow.Br.ReadSingle());
							break;

						case ladyCmd.NEGA:
							pushV(-popV());
							break;

						case ladyCmd.NOTT:
							// Convert.ToBoolean treats any nonzero float as true, so NOTT turns 0
							// into 1 and everything else, including 0.5, into 0.
							if (System.Convert.ToBoolean(popV()))
							{
								pushV(0);
							}
							else
							{
								pushV(1);
							}
							break;

						case ladyCmd.POW:
							// The right operand was pushed last, so it comes off first: for 2 POW
							// 3 the stack holds 2 then 3, x is 3, w is 2, and 8 is pushed.
							x = popV();
							w = popV();
							pushV((float)System.Math.Pow(w, x));
							break;

						case ladyCmd.MAL:
							x = popV();
							w = popV();
							pushV(w * x);
							break;

						case ladyCmd.DIV:
							x = popV();
							w = popV();
							// Float division by zero yields infinity or NaN rather than throwing,
							// so it does not set mboolException.
							pushV(w / x);
							break;

						case ladyCmd.PLUS:
							x = popV();
							w = popV();
							pushV(w + x);
							break;

						case ladyCmd.MINUS:
							x = popV();
							w = popV();
							// With 5 then 3 pushed, w - x gives 2.
							pushV(w - x);
							break;

						case ladyCmd.GREAT:
							x = popV();
							w = popV();
							// Comparisons push 1 or 0 so that their results combine with ANDD, ORR
							// and arithmetic.
							if (w > x)
							{
								pushV(1);
							}
							else
							{
								pushV(0);
							}
							break;

						case ladyCmd.LOWER:
							x = popV();
							w = popV();
							if (w < x)
							{
								pushV(1);
							}
							else
							{
								pushV(0);
							}
							break;

						case ladyCmd.GREATTHAN:
							x = popV();
							w = popV();
							if (w >= x)
							{
								pushV(1);
							}
							else
							{
								pushV(0);
							}
							break;

						case ladyCmd.LOWERTHAN:
							x = popV();
							w = popV();
							if (w <= x)
							{
								pushV(1);
							}
							else
							{
								pushV(0);
							}
							break;

						// This is exact float equality, so values computed by different routes may
						// differ slightly and compare unequal.
						case ladyCmd.EQUAL:
							x = popV();
							w = popV();
							if (w == x)
							{
								pushV(1);
							}
							else
							{
								pushV(0);
							}
							break;

						case ladyCmd.NOTEQUAL:
							x = popV();
							w = popV();
							if (w != x)
							{
								pushV(1);
							}
							else
							{
								pushV(0);
							}
							break;

						case ladyCmd.ANDD:
							x = popV();
							w = popV();
							// Both sides are rounded to int by Convert.ToInt32, which rounds
							// halves to even, and then combined bitwise: 1.6 AND 3 becomes 2 AND
							// 3, giving 2. For values of 0 and 1 this acts as a logical and.
							pushV(System.Convert.ToInt32(w) & System.Convert.ToInt32(x));
							break;

						case ladyCmd.ORR:
							x = popV();
							w = popV();
							pushV(System.Convert.ToInt32(w) | System.Convert.ToInt32(x));
							break;

						case ladyCmd.MODD:
							x = popV();
							w = popV();
							// The float remainder keeps the sign of w: -7 MOD 3 gives -1.
							pushV(w % x);
							break;

						case ladyCmd.SIN:
							// Trigonometry takes and returns degrees: SIN of 90 pushes 1.
							pushV((float)System.Math.Sin(popV() * System.Math.PI / 180.0));
							break;

						case ladyCmd.COS:
							pushV((float)System.Math.Cos(popV() * System.Math.PI / 180.0));
							break;

						case ladyCmd.ASIN:
							pushV((float)(System.Math.Asin(popV()) * 180.0 / System.Math.PI));
							break;

						case ladyCmd.ACOS:
							pushV((float)(System.Math.Acos(popV()) * 180.0 / System.Math.PI));
							break;

						case ladyCmd.TAN:
							pushV((float)System.Math.Tan(popV() * System.Math.PI / 180.0));
							break;

						case ladyCmd.ATAN:
							pushV((float)(System.Math.Atan(popV()) * 180.0 / System.Math.PI));
							break;

						case ladyCmd.ATAN2:
							// Unlike the binary operators, ATAN2 reads two nested expressions from
							// the stream. The first becomes the y argument of Math.Atan2 and the
							// second its x, so inputs 1 and 1 give 45.
							x = popSingle(subNow);
							w = popSingle(subNow);
							pushV((float)(System.Math.Atan2(x, w) * 180.0 / System.Math.PI));
							break;

						case ladyCmd.SQRT:
							sngVal = popV();
							// A negative input stops evaluation at once; the rest of the
							// expression's bytes stay unread, and Execute's loop ends on the flag.
							if (sngVal < 0)
							{
								mboolException = true;
								return 0;
							}
							pushV((float)System.Math.Sqrt(sngVal));
							break;

						case ladyCmd.INT:
							// Floors toward minus infinity, so -2.5 gives -3; CINTT below rounds
							// halves to even instead, giving -2 for -2.5 and 4 for 3.5.
							pushV((int)System.Math.Floor(popV()));
							break;

						case ladyCmd.CINTT:
							pushV(System.Convert.ToInt32(popV()));
							break;

						case ladyCmd.ABSS:
							pushV(System.Math.Abs(popV()));
							break;

						case ladyCmd.LERPP:
							x = popSingle(subNow);
							w = popSingle(subNow);
							sngData = popSingle(subNow);
							// Three nested expressions a, b and t give (b - a) * t + a; with 2, 6
							// and 0.5 the result is 4.
							pushV((w - x) * sngData + x);
							break;


						case ladyCmd.FOLDXY:
							// FOLDXY reads an integer seed and then two values, each as its own
							// nested expression; cmdFoldXY writes the result through sngVal and
							// reports failure in its return value.
							intSeed = popInt(subNow);
							x = popSingle(subNow);
							w = popSingle(subNow);
							mboolException = mladyGrap.cmdFoldXY(intSeed, x, w, ref sngVal);
							pushV(sngVal);
							break;

						case ladyCmd.ENDD:
							// ENDD closes the expression, and its value is the top of the stack.
							boolRunning = false;
							return popV();

					}
				} //while end

			}
			catch
			{
				// Any failure while reading or evaluating, such as running past the end of the
				// stream, lands here: a message goes to the console, the flag is set and 0 is
				// returned.
				System.Console.WriteLine("演算エラー");
				mboolException = true;
			}

			// Reached only after the catch, because the loop otherwise leaves through ENDD's
			// return.
			return 0;

		} //private float popSingle(ladySub subNow) end


		/// <summary>
		/// Rounds with Convert.ToInt32, so halves go to the even neighbour: 2.5 gives 2 and 3.5
		/// gives 4. NaN and values beyond the int range throw OverflowException.
		/// </summary>
		private int popInt(ladySub subNow)
		{
			return System.Convert.ToInt32(popSingle(subNow));
		} //private int popInt(ladySub subNow) end



		/// <summary>
		/// Advances the ring index first and then stores; after 30 pushes the index is back at 0,
		/// so a 31st value pushed without pops overwrites the first.
		/// </summary>
		private void pushV(float sngData)
		{
			mStackPt = (mStackPt + 1) %CALSTACKMAX;
			msngData[mStackPt] = sngData;
		} //private void pushV(float sngData) end


		/// <summary>
		/// Reads the top and steps back; adding CALSTACKMAX before the modulo keeps the index
		/// non-negative, so 0 steps back to 29.
		/// </summary>
		private float popV()
		{
			float d = msngData[mStackPt];
			mStackPt = (mStackPt + CALSTACKMAX -1) %CALSTACKMAX;
			return d;
		} //private float popV() end



		/// <summary>
		/// Gives ladyGrap a new CloneGeneral copy and calls ReVariables and VariableBaseSet on it,
		/// the same preparation Run does, but runs nothing.
		/// </summary>
		public void InitGenSub(ladyGraphicsPanel ladyGrap)
		{
			ladyGrap.genSub = genSub.CloneGeneral();
			ladyGrap.genSub.ReVariables();
			ladyGrap.genSub.VariableBaseSet();
		}



		/// <summary>
		/// Runs the general sub from the start on ladyGrap. The previous panel values are captured
		/// into keep before AnimationTime is zeroed. The start position depends on whether the
		/// panel is the main one, and the depth counter, error flag and mode flags are all cleared
		/// before Execute.
		/// </summary>
		public void Run(int intSeed
						, ladyGraphicsPanel ladyGrap
						, ref keepParams keep
						)
		{
			mladyGrap = ladyGrap;
			mladyGrap.genSub = genSub.CloneGeneral();
			mladyGrap.genSub.ReVariables();
			mladyGrap.genSub.VariableBaseSet();

			// Must come before AnimationTime is set to 0 below, because GeneralKeep reads the
			// value left by the previous run.
			GeneralKeep(ladyGrap, ref keep);

			mladyGrap.cmdHideProgress();
			// A main panel starts at offset 0; any other panel starts at the general sub's
			// PreviewProgramCt.
			if (mladyGrap.boolMain)
			{
				mladyGrap.genSub.ProgramCt = 0;
			}
			else
			{
				mladyGrap.genSub.ProgramCt = mladyGrap.genSub.PreviewProgramCt;
			}

			mladyGrap.BaseClear(intSeed);

			mladyGrap.AnimationTime = 0;

			// Because these are cleared here, a StopProgram issued before this call has no effect
			// on the new run.
			mintStackCt = 0;
			mboolException = false;
			mboolSeparator = false;
			mboolFlexor = false;
			mladyGrap.SkipReset();

			Execute(mladyGrap.genSub);

			mladyGrap.ExecuteTerminated();

			// A failure discards any TIMER request made during the run by zeroing its animation
			// time.
			if (mboolException)
			{
				mladyGrap.AnimationTime = 0;
			}

		}

		/// <summary>
		/// Copies the panel's pre-run state into keep. It reads AnimationTime from mladyGrap but
		/// the other fields from ladyGrap; Run sets both to the same panel first.
		/// </summary>
		internal void GeneralKeep(ladyGraphicsPanel ladyGrap, ref keepParams keep)
		{
			keep.AnimationTime = mladyGrap.AnimationTime;
			keep.boolMain = ladyGrap.boolMain;
			keep.Arg0 = ladyGrap.arg0;
			keep.Arg1 = ladyGrap.arg1;
			keep.Arg2 = ladyGrap.arg2;
			// Parameters are saved only when an animation was running.
			if (keep.AnimationTime != 0)
			{
				keep.Params = ladyGrap.genSub.ParamsKeep();
			}
		}

		
		/// <summary>
		/// Same preparation as InitGenSub, but the copy is returned through ladyGenSub instead of
		/// being stored on a panel.
		/// </summary>
		public void InitGeneralX(ref ladySub ladyGenSub)
		{
			ladyGenSub = genSub.CloneGeneral();
			ladyGenSub.ReVariables();
			ladyGenSub.VariableBaseSet();
		}

		/// <summary>
		/// Clears every sub's group mark so that the next GROUP command records the group again
		/// instead of replaying GroupCommandPt; Load must have run first.
		/// </summary>
		public void ResetGroup()
		{
			for (int i=0;i<mcolSub.Length;i++)
			{
				mcolSub[i].boolGroup = false;
			}
		}


		/// <summary>
		/// Runs the sub chosen by the last TIMER command on ladyGrap. Unlike Run it clears only the
		/// mode flags, and mboolException keeps its value, so an earlier failure or StopProgram
		/// makes Execute return at once.
		/// </summary>
		internal void TimerEventProcessor(ladyGraphicsPanel ladyGrap)
		{
			mladyGrap = ladyGrap;
			// intTimeSub was read from the stream by the TIMER command in Execute.
			ladySub subTimer = mcolSub[mladyGrap.intTimeSub];
			subTimer.ReVariables();
			subTimer.VariableBaseSet();

			mboolSeparator = false;
			mboolFlexor = false;
			mladyGrap.SkipReset();

			Execute(subTimer);

			subTimer.VariableBaseFree();
			mladyGrap.ExecuteTerminated();

			if (mboolException)
			{
				mladyGrap.AnimationTime = 0;
			}

		}

		/// <summary>
		/// Sets the shared flag so that running loops in Execute exit at their next check. Run
		/// clears the flag, so this affects only an execution in progress or a later timer call.
		/// </summary>
		public void StopProgram()
		{
			mboolException = true;
		}
		

		/// <summary>
		/// Runs statements of subNow from its current ProgramCt until a top-level ENDD, an error or
		/// a stop. Control structures encode each body as a 16-bit length followed by statements
		/// ending in their own ENDD. A recursive call with ProgramCt set to the body's start runs
		/// that body, and the length lets a skipped body be jumped over. Other commands are
		/// dispatched by mode: drawing commands normally, and bend and separator commands while a
		/// separator or flexor sub runs.
		/// </summary>
		private void Execute(ladySub subNow)
		{
			float v;
			ladyCmd ladycmd;
			bool boolErr = false;
			float sngData;
			bool boolHandled;
			int intWS; 
			int intWN;
			int intWT;
			ladyCmd cmdVar;
			int intVar;
			int intSq;

			ladySub subNext;
			int intSubNo;
			float w, x;
			int intNum;

			// cmdVar holds the loop variable's kind for FORR and also the tag byte read by IF_THEN
			// and SELECTT.
			cmdVar = ladyCmd.RUN;
			intVar = 0;
			intSq = 0;

			// A set flag makes every nested call return at once, which unwinds the whole run.
			if (mboolException)
			{
				return;
			}

			// Each nested body, loop pass or sub call adds one level while it runs.
			mintStackCt++;

			if (mintStackCt > 1500)
			{
				mboolException = true;
				return;
			}

			bool boolRepeat = true;

			do
			{
				ladycmd = (ladyCmd)subNow.Br.ReadByte();

				// ENDD ends this body, and the enclosing call resumes with ProgramCt just past it.
				if (ladycmd == ladyCmd.ENDD)
				{
					break;
				}

				// Control-flow cases mark the command as handled; anything else falls through to
				// the mode-specific switches below.
				boolHandled = false;

				switch (ladycmd)
				{
					case ladyCmd.SUB_NO:
						boolHandled = true;
						// A sub call is the opcode, a sub number byte, and then the arguments that
						// RunSub reads.
						intSubNo = subNow.Br.ReadByte();

						subNext = mcolSub[intSubNo];

						RunSub(subNext, subNow);

						break;


					case ladyCmd.SETT:
						boolHandled = true;
						// Assignment: setValue reads the target and value expressions and writes
						// the variable.
						setValue(subNow, ref cmdVar, ref intVar, ref intSq);
						break;

					case ladyCmd.FORR:
						boolHandled = true;

						// setValue assigns the start value and leaves the target's kind, number
						// and index in cmdVar, intVar and intSq for the updates below.
						sngData = setValue(subNow, ref cmdVar, ref intVar, ref intSq);

						if (mboolException)
						{
							break;
						}

						// The limit expression follows the start, and the step expression follows
						// the limit.
						w = popSingle(subNow);
						if (mboolException)
						{
							break;
						}

						x = popSingle(subNow);
						if (mboolException)
						{
							break;
						}

						// ProgramCt right after the 16-bit length is where the body starts.
						// Jumping to start plus length first means that a loop which never runs
						// still continues after the body.
						intWS = subNow.Br.ReadInt16();
						intWN = subNow.ProgramCt;
						subNow.ProgramCt = intWN + intWS;
						do
						{
							// The step's sign picks the test. From 1 to 3 with step 1, the body
							// runs for 1, 2 and 3 and stops when the counter reaches 4; with a
							// negative step, the loop stops once the counter falls below the
							// limit.
							if (x >= 0)
							{
								if (sngData > w)
								{
									break;
								}
							}
							else
							{
								if (sngData < w)
								{
									break;
								}
							}

							// Each pass rewinds to the body start; the body's ENDD leaves
							// ProgramCt after the body, which is where the next statement begins
							// once the loop ends.
							subNow.ProgramCt = intWN;
							Execute(subNow);
							if (mboolException)
							{
								break;
							}

							// The counter lives in sngData, so assignments to the loop variable
							// inside the body do not change the count. The new value is written
							// back after each pass, including the last pass that ends the loop.
							sngData = sngData + x;
							switch (cmdVar)
							{
								case ladyCmd.GEN_INTSQ:
								case ladyCmd.GEN_FLOATSQ:
									mboolException = mladyGrap.genSub.setValueSq(intVar, intSq, ref sngData);
									break;

								case ladyCmd.VAR_INTSQ:
								case ladyCmd.VAR_FLOATSQ:
									mboolException = subNow.setValueSq(intVar, intSq, ref sngData);
									break;

								case ladyCmd.GEN_INT:
								case ladyCmd.GEN_FLOAT:
									mboolException = mladyGrap.genSub.setValue(intVar, ref sngData);
									break;

								case ladyCmd.VAR_INT:
								case ladyCmd.VAR_FLOAT:
									mboolException = subNow.setValue(intVar, ref sngData);
									break;
									
								// When the loop target is a system variable, a read-only one
								// returns true, which sets the flag and ends the loop after the
								// first pass.
								default:
									//@SYSTEM
									mboolException = SetSystemVariable(cmdVar, sngData);
									break;

							}

						}
						while (!mboolException);
						break;


					case ladyCmd.REPEAT:
						boolHandled = true;
						// The count expression comes before the body length. It is rounded to int,
						// and a zero or negative count skips the body.
						intWT = popInt(subNow);
						if (mboolException)
						{
							boolRepeat = false;
							break;
						}

						intWS = subNow.Br.ReadInt16();
						intWN = subNow.ProgramCt;
						// ProgramCt is set past the body in advance so that the zero-count case
						// continues at the right place.
						subNow.ProgramCt = intWN + intWS;

						if (intWT > 0)
						{
							for (int intCt = 0; intCt < intWT; intCt++)
							{
								subNow.ProgramCt = intWN;
								Execute(subNow);
								if (mboolException)
								{
									break;
								}
							}
						}
						break;

					case ladyCmd.WHILEE:
						boolHandled = true;

						// Remembers where the condition starts, because the condition is read
						// again on every pass.
						intWS = subNow.ProgramCt;

						// Evaluating the condition once, with the result discarded, moves
						// ProgramCt past it to the body length.
						popSingle(subNow);
						if (mboolException)
						{
							break;
						}

						intWT = subNow.Br.ReadInt16();
						intWN = subNow.ProgramCt;
						do
						{
							subNow.ProgramCt = intWS;
							v = popSingle(subNow);
							if (mboolException)
							{
								break;
							}
							// A false condition jumps past the body, whose length was read right
							// after the condition.
							if (v == 0)
							{
								subNow.ProgramCt = intWN + intWT;
								break;
							}
							// A true condition runs the body from its start, and the next pass
							// rewinds to the condition again.
							subNow.ProgramCt = intWN;
							Execute(subNow);
						}
						while (!mboolException);
						break;

					case ladyCmd.DOWHILE:
						boolHandled = true;

						// DOWHILE runs the body first and then reads the condition that follows
						// the body's ENDD, so the body always runs at least once; intWT is read
						// only to move past the length.
						intWT = subNow.Br.ReadInt16();
						intWN = subNow.ProgramCt;
						do
						{
							subNow.ProgramCt = intWN;
							//Execute
							Execute(subNow);
							if (mboolException)
							{
								break;
							}
							// A nonzero value repeats the body; zero leaves ProgramCt after the
							// condition, where the next statement starts.
							v = popSingle(subNow);
							if (mboolException)
							{
								break;
							}
						}
						while (v != 0);
						break;

					// Each clause is a condition length and condition, then a body length and
					// body, then a tag byte. ELSEIF_THEN starts another clause, ELSEE adds a final
					// else body, and ENDD ends the statement. Only the first clause whose
					// condition is nonzero runs; after that, boolEx is false and later conditions
					// are jumped over without being evaluated.
					case ladyCmd.IF_THEN:
						boolHandled = true;

						boolHandled = true;
						bool boolEx = true;
						bool boolEnd1 = false;
						do
						{
							// The condition length is used only to skip the condition once a
							// branch has run.
							intWT = subNow.Br.ReadInt16();
							intWN = subNow.ProgramCt;
							if(boolEx)
							{
								v = popSingle(subNow);
								if (mboolException)
								{
									break;
								}
							}
							else
							{
								v = 0;
								subNow.ProgramCt = intWN + intWT;
							}

							//If
							intWT = subNow.Br.ReadInt16();
							intWN = subNow.ProgramCt;
							if ((v != 0)&&(boolEx != false))
							{
								Execute(subNow);
								boolEx = false;
							}
							else
							{
								subNow.ProgramCt = intWN + intWT;
							}

							if (mboolException)
							{
								break;
							}

							cmdVar = (ladyCmd)subNow.Br.ReadByte();
							switch (cmdVar)
							{
								case ladyCmd.ELSEE:
									intWT = subNow.Br.ReadInt16();
									intWN = subNow.ProgramCt;
									// The else body runs only if no clause has run, in which case
									// v is 0 from the last condition.
									if ((v == 0)&&(boolEx != false))
									{
										Execute(subNow);
										boolEx = false;
									}
									else
									{
										subNow.ProgramCt = intWN + intWT;
									}
									boolEnd1 = true;
									break;

								case ladyCmd.ENDD:
									boolEnd1 = true;
									break;

								// Loops back to read the next clause's condition length.
								case ladyCmd.ELSEIF_THEN:
									break;
							}
						}
						while (!boolEnd1);
						break;

					// The selector expression comes first, followed by tagged entries: CASEE with
					// a value length, value expression, body length and body; ELSEE with a body
					// length and body; and ENDD to finish. Only the first case equal to the
					// selector runs, and later case values are skipped without being evaluated.
					// Here boolEnd1 means keep reading, the reverse of its meaning in IF_THEN.
					case ladyCmd.SELECTT:
						boolHandled = true;

						x = popSingle(subNow);
						bool boolCase = true;
						bool boolMatch;
						boolEnd1 = true;
						do
						{
							boolEnd1 = true;

							cmdVar = (ladyCmd)subNow.Br.ReadByte();
							switch (cmdVar)
							{
								//Case
								case ladyCmd.CASEE:
									intWT = subNow.Br.ReadInt16();
									intWN = subNow.ProgramCt;
									if (boolCase)
									{
										sngData = popSingle(subNow);
										// Exact float compare: a selector of 2 matches a case of 2
										// but not 1.9999.
										if (x == sngData)
										{
											boolMatch = true;
										}
										else
										{
											boolMatch = false;
										}
										if (mboolException)
										{
											boolEnd1 = false;
											break;
										}
									}
									else
									{
										boolMatch = false;
										subNow.ProgramCt = intWN + intWT;
									}

									intWT = subNow.Br.ReadInt16();
									intWN = subNow.ProgramCt;
									if (boolMatch)
									{
										Execute(subNow);
										boolCase = false;
									}
									else
									{
										subNow.ProgramCt = intWN + intWT;
									}
									break;
								case ladyCmd.ELSEE:
									intWT = subNow.Br.ReadInt16();
									intWN = subNow.ProgramCt;
									if (boolCase)
									{
										// The else body runs only when no case matched.
										Execute(subNow);
										boolCase = false;
									}
									else
									{
										subNow.ProgramCt = intWN + intWT;
									}
									break;
								case ladyCmd.ENDD:
									boolEnd1 = false;
									break;
								// An extra SELECTT tag is skipped, and reading continues.
								case ladyCmd.SELECTT:
									break;
							}

							if (mboolException)
							{
								break;
							}

						} while (boolEnd1);
						break;

					case ladyCmd.RANDOMIZE:
						boolHandled = true;
						// The seed expression is rounded to int before the panel's random source
						// is reseeded.
						mladyGrap.cmdRandomize(popInt(subNow));
						break;

					case ladyCmd.SHOW:
						// Accepted and ignored; it reads no operands.
						boolHandled = true;
						break;
				}

				if (!boolHandled)
				{
					// Drawing commands are valid only outside separator and flexor subs.
					if ((!mboolSeparator) && (!mboolFlexor))
					{

						switch (ladycmd)
						{
							case ladyCmd.POSITION:
								// C# evaluates arguments left to right, so the nested expressions
								// in the stream appear in parameter order.
								boolErr = mladyGrap.cmdPosition(popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.AXIS:
								boolErr = mladyGrap.cmdAxis(popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.SCALE:
								boolErr = mladyGrap.cmdScale(popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.ROTATE:
								mladyGrap.cmdRotate(popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.FORCE:
								boolErr = mladyGrap.cmdForce(popInt(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.WIND:
								boolErr = mladyGrap.cmdWind(popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							// The byte after SEPARATOR is read before its seven expressions;
							// MODEL, MORPH, GROUP, PART and MATERIAL likewise put their sub number
							// byte before any expression.
							case ladyCmd.SEPARATOR:
								intNum = subNow.Br.ReadByte();
								boolErr = mladyGrap.cmdSeparator(intNum, popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow), popInt(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.FLEXOR:
								intNum = subNow.Br.ReadByte();
								mladyGrap.cmdFlexor(intNum, popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.FORWARD:
								boolErr = mladyGrap.cmdForward(popSingle(subNow));
								break;

							case ladyCmd.LINE:
								boolErr = mladyGrap.cmdLine(popSingle(subNow), popSingle(subNow), popInt(subNow));
								break;

							case ladyCmd.STUMP:
								boolErr = mladyGrap.cmdStump(popSingle(subNow)
									, popSingle(subNow)
									, popInt(subNow)
									, popInt(subNow)
									, popInt(subNow));
								break;

							case ladyCmd.SETVECTOR:
								mladyGrap.cmdSetVector();
								break;

							case ladyCmd.TAPE:
								boolErr = mladyGrap.cmdTape(popSingle(subNow), popSingle(subNow), popSingle(subNow), popInt(subNow), popInt(subNow));
								break;

							case ladyCmd.BUD:
								boolErr = mladyGrap.cmdBud(popSingle(subNow), popSingle(subNow), popSingle(subNow),
																							popSingle(subNow), popSingle(subNow), popSingle(subNow), popInt(subNow), popInt(subNow));
								break;

							case ladyCmd.BACK:
								boolErr = mladyGrap.cmdBack(popSingle(subNow));
								break;

							case ladyCmd.RIGHTWARD:
								boolErr = mladyGrap.cmdRightward(popSingle(subNow));
								break;

							case ladyCmd.LEFTWARD:
								boolErr = mladyGrap.cmdLeftward(popSingle(subNow));
								break;

							case ladyCmd.UPWARD:
								boolErr = mladyGrap.cmdUpward(popSingle(subNow));
								break;

							case ladyCmd.DOWNWARD:
								boolErr = mladyGrap.cmdDownward(popSingle(subNow));
								break;

							case ladyCmd.TOWARD:
								boolErr = mladyGrap.cmdToward(popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;


							case ladyCmd.RIGHT:
								mladyGrap.cmdTurnRight(popSingle(subNow));
								break;

							case ladyCmd.LEFT:
								mladyGrap.cmdTurnLeft(popSingle(subNow));
								break;

							case ladyCmd.UP:
								mladyGrap.cmdTurnUp(popSingle(subNow));
								break;

							case ladyCmd.DOWN:
								mladyGrap.cmdTurnDown(popSingle(subNow));
								break;

							case ladyCmd.RIGHTBANK:
								mladyGrap.cmdTurnRightBank(popSingle(subNow));
								break;

							case ladyCmd.LEFTBANK:
								mladyGrap.cmdTurnLeftBank(popSingle(subNow));
								break;

							case ladyCmd.LRIGHT:
								mladyGrap.cmdTurnLRight(popSingle(subNow));
								break;

							case ladyCmd.LLEFT:
								mladyGrap.cmdTurnLLeft(popSingle(subNow));
								break;

							case ladyCmd.LUP:
								mladyGrap.cmdTurnLUp(popSingle(subNow));
								break;

							case ladyCmd.LDOWN:
								mladyGrap.cmdTurnLDown(popSingle(subNow));
								break;

							case ladyCmd.LRIGHTBANK:
								mladyGrap.cmdTurnLRightBank(popSingle(subNow));
								break;

							case ladyCmd.LLEFTBANK:
								mladyGrap.cmdTurnLLeftBank(popSingle(subNow));
								break;

							case ladyCmd.TILT:
								mladyGrap.cmdTilt();
								break;

							case ladyCmd.CRAWL:
								mladyGrap.cmdCrawl();
								break;

							case ladyCmd.PEN_UP:
								mladyGrap.cmdPenUp();
								break;

							case ladyCmd.PEN_DOWN:
								mladyGrap.cmdPenDown();
								break;

							case ladyCmd.IN_SIZE:
								mladyGrap.cmdInSize();
								break;

							case ladyCmd.OUT_SIZE:
								mladyGrap.cmdOutSize();
								break;

							case ladyCmd.CLEAR_SCREEN:
								boolErr = mladyGrap.cmdClearScreen();
								break;

							case ladyCmd.HOME:
								mladyGrap.cmdHome();
								break;

							case ladyCmd.PUSH_POS:
								mladyGrap.cmdPush();
								break;

							case ladyCmd.POP_POS:
								boolErr = mladyGrap.cmdPop();
								break;

							case ladyCmd.SET_PEN_COLOR:
								boolErr = mladyGrap.cmdSetPenColor(popInt(subNow), popInt(subNow), popInt(subNow));
								break;

							case ladyCmd.SET_BACK_COLOR:
								boolErr = mladyGrap.cmdSetBackColor(popInt(subNow), popInt(subNow), popInt(subNow));
								break;

							case ladyCmd.SET_LIGHT:
								boolErr = mladyGrap.cmdSetLight(popSingle(subNow), popSingle(subNow), popSingle(subNow),
																								popInt(subNow), popInt(subNow), popInt(subNow)
																								, popSingle(subNow));
								break;

							case ladyCmd.LEVEL:
								boolErr = mladyGrap.cmdLevel(popInt(subNow));
								break;

							case ladyCmd.MODEL:
								intSubNo = subNow.Br.ReadByte();
								boolErr = mladyGrap.cmdModel(intSubNo, popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.MORPH:
								intSubNo = subNow.Br.ReadByte();
								boolErr = mladyGrap.cmdMorph(intSubNo, popSingle(subNow));
								break;

							case ladyCmd.GROUP:
								// The first GROUP of a sub records its drawing into GroupCommandPt
								// while the sub runs. Later GROUPs replay the recording and only
								// consume the argument bytes, so the sub's code does not run again
								// until ResetGroup clears the mark.
								intSubNo = subNow.Br.ReadByte();

								subNext = mcolSub[intSubNo];

								if (!subNext.boolGroup)
								{
									mladyGrap.cmdGroup(ref subNext.GroupCommandPt);
									subNext.boolGroup = true;

									RunSub(subNext, subNow);

									boolErr = mladyGrap.cmdGroupEnd();
								}
								else
								{
									mladyGrap.cmdGroupUse(subNext.GroupCommandPt);

									RunSubSkip(subNext, subNow);
								}

								break;

							case ladyCmd.PART:
								intSubNo = subNow.Br.ReadByte();

								subNext = mcolSub[intSubNo];

								// PART brackets the sub's drawing between cmdPart and cmdPartEnd,
								// and any failure from the end call becomes the command's error.
								mladyGrap.cmdPart();
									
								RunSub(subNext, subNow);

								boolErr = mladyGrap.cmdPartEnd();

								break;

							case ladyCmd.MATERIAL:
								intSubNo = subNow.Br.ReadByte();
								boolErr = mladyGrap.cmdMaterial(intSubNo);
								break;

							case ladyCmd.UV:
								boolErr = mladyGrap.cmdUV(popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;


							case ladyCmd.TIMER:
								// The interval expression is divided by 1000, so 500 becomes 0.5.
								// The sub number byte that follows picks the sub that
								// TimerEventProcessor will run.
								mladyGrap.AnimationTime = popSingle(subNow)/1000;

								mladyGrap.PassTimer = 0;
								mladyGrap.intTimeSub = subNow.Br.ReadByte();
								break;

							case ladyCmd.FOLD:
								boolErr = mladyGrap.cmdFold(popInt(subNow),popInt(subNow),popInt(subNow)
																																,popInt(subNow),popInt(subNow),popInt(subNow)
																																, popSingle(subNow)
																																, popSingle(subNow),popSingle(subNow)
																																, popSingle(subNow));
								break;

							case ladyCmd.FOLDSET:
								boolErr = mladyGrap.cmdFoldset(popInt(subNow), popInt(subNow), popInt(subNow), popSingle(subNow));
								break;

							case ladyCmd.NECTAR:
								mladyGrap.cmdNectar(popInt(subNow));
								break;

							case ladyCmd.LSTRAIGHT:
								mladyGrap.cmdLstraight(popSingle(subNow));
								break;

							case ladyCmd.SENDMESSAGE:
								// The message is a length-prefixed string read by
								// BinaryReader.ReadString.
								mladyGrap.cmdSendMessage(subNow.Br.ReadString());
								break;



							default:
								// An unknown opcode in drawing mode stops the run.
								mboolException = true;
								break;

						}

						// boolErr holds the failure result of the panel call and is ORed in, so an
						// earlier error is never cleared here.
						mboolException |= boolErr;

					}
					else
					{
						// Commands shared by separator and flexor subs: real message sending,
						// pruning and bending.
						switch (ladycmd)
						{

							case ladyCmd.SENDMESSAGE:
								boolHandled = true;
								mladyGrap.cmdRealSendMessage(subNow.Br.ReadString());

								break;

							case ladyCmd.PRUNE:
								boolHandled = true;
								mladyGrap.cmdRealPrune();
								break;


							case ladyCmd.BENDRIGHT:
								boolHandled = true;
								mladyGrap.cmdBendRight(popSingle(subNow));
								break;

							case ladyCmd.BENDLEFT:
								boolHandled = true;
								mladyGrap.cmdBendLeft(popSingle(subNow));
								break;

							case ladyCmd.BENDUP:
								boolHandled = true;
								mladyGrap.cmdBendUp(popSingle(subNow));
								break;

							case ladyCmd.BENDDOWN:
								boolHandled = true;
								mladyGrap.cmdBendDown(popSingle(subNow));
								break;

							case ladyCmd.BENDRIGHTBANK:
								boolHandled = true;
								mladyGrap.cmdBendRightBank(popSingle(subNow));
								break;

							case ladyCmd.BENDLEFTBANK:
								boolHandled = true;
								mladyGrap.cmdBendLeftBank(popSingle(subNow));
								break;

							case ladyCmd.BENDUPRIGHT:
								boolHandled = true;
								mladyGrap.cmdBendUpright(popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow));
								break;

							case ladyCmd.BENDSUNRIGHT:
								boolHandled = true;
								mladyGrap.cmdBendSunright(popSingle(subNow));
								break;
						}

						if (!boolHandled)
						{
							//Separator
							if (mboolSeparator)
							{
								// Turns, speed and moves apply only in separator mode; MOVE passes
								// the Physical saved by RunSeparator.
								switch (ladycmd)
								{
									case ladyCmd.RIGHT:
										mladyGrap.cmdSepaRight(popSingle(subNow));
										break;
									case ladyCmd.LEFT:
										mladyGrap.cmdSepaLeft(popSingle(subNow));
										break;
									case ladyCmd.UP:
										mladyGrap.cmdSepaUp(popSingle(subNow));
										break;
									case ladyCmd.DOWN:
										mladyGrap.cmdSepaDown(popSingle(subNow));
										break;
									case ladyCmd.RIGHTBANK:
										mladyGrap.cmdSepaRightBank(popSingle(subNow));
										break;
									case ladyCmd.LEFTBANK:
										mladyGrap.cmdSepaLeftBank(popSingle(subNow));
										break;
									case ladyCmd.SPEED:
										boolErr = mladyGrap.cmdSepaSpeed(popSingle(subNow), popSingle(subNow), popSingle(subNow));
										break;
									case ladyCmd.MOVE:
										mladyGrap.cmdSepaMove(SepaPhysical);
										break;
									case ladyCmd.UPRIGHT:
										mladyGrap.cmdSepaUpright(popSingle(subNow), popSingle(subNow), popSingle(subNow), popSingle(subNow));
										break;
									case ladyCmd.SUNRIGHT:
										mladyGrap.cmdSepaSunright(popSingle(subNow));
										break;
									default:
										mboolException = true;
										break;
								}

								mboolException |= boolErr;
							}
							else
							{
								// A flexor sub may use only the shared commands above; anything
								// else stops the run.
								mboolException = true;
							}

						}
					}
				}
			}
			while ((!mboolException) && boolRepeat);


			mintStackCt--;
		}


		/// <summary>
		/// Reads an assignment target and its value from the stream, writes the value, and returns
		/// it. Array targets have a kind byte, a variable number byte, an index expression and then
		/// the value expression; plain targets have no index. Any other kind byte names a system
		/// variable and is followed by the value. The kind, number and index are returned through
		/// the ref parameters so that FORR can update the same target.
		/// </summary>
		private float setValue(ladySub subNow, ref ladyCmd cmdVar, ref int intVar, ref int intSq)
		{
			float sngVal;

			cmdVar = (ladyCmd)subNow.Br.ReadByte();
			switch (cmdVar)
			{
				case ladyCmd.GEN_INTSQ:
				case ladyCmd.GEN_FLOATSQ:
					intVar = subNow.Br.ReadByte();
					// The index is rounded with popInt, so 1.5 and 2.5 both address element 2.
					intSq = popInt(subNow);
					sngVal = popSingle(subNow);
					mboolException = mladyGrap.genSub.setValueSq(intVar, intSq, ref sngVal);
					break;

				case ladyCmd.VAR_INTSQ:
				case ladyCmd.VAR_FLOATSQ:
					intVar = subNow.Br.ReadByte();
					intSq = popInt(subNow);
					sngVal = popSingle(subNow);
					mboolException = subNow.setValueSq(intVar, intSq, ref sngVal);
					break;

				case ladyCmd.GEN_INT:
				case ladyCmd.GEN_FLOAT:
					intVar = subNow.Br.ReadByte();
					sngVal = popSingle(subNow);
					mboolException = mladyGrap.genSub.setValue(intVar, ref sngVal);
					break;

				case ladyCmd.VAR_INT:
				case ladyCmd.VAR_FLOAT:
					intVar = subNow.Br.ReadByte();
					sngVal = popSingle(subNow);
					mboolException = subNow.setValue(intVar, ref sngVal);
					break;

				default:
					//@SYSTEM
					sngVal = popSingle(subNow);
					// SetSystemVariable returns true for read-only or unknown names, which stops
					// the run.
					mboolException = SetSystemVariable(cmdVar, sngVal);
					break;

			}

			return sngVal;

		}


		/// <summary>
		/// Calls sub s from subNow's stream. Each numeric parameter is evaluated in the caller as
		/// one nested expression, in parameter order. An array parameter is passed by naming a
		/// caller or general array with a kind byte and a variable number byte; if the kind byte
		/// matches neither expected kind, the parameter is left unset but both bytes are still
		/// consumed.
		/// </summary>
		private void RunSub(ladySub s, ladySub subNow)
		{
			ladyCmd cmdvar;
			int intVN;
			int intPC;
			int i;

			s.ReVariables();

			for (i = 0; i < s.paramCount; i++)
			{
				switch (s.getValueType(i))
				{
					case ladySub.LType.Int:
					case ladySub.LType.Float:
						s.setParamCore(i, popSingle(subNow));
						break;
		
					case ladySub.LType.floatSq:
						cmdvar = (ladyCmd)subNow.Br.ReadByte();
						intVN = subNow.Br.ReadByte();
						if (cmdvar == ladyCmd.GEN_FLOATSQ)
						{
							s.setParamSq(i, mladyGrap.genSub.getSq(intVN));
						}
						else if (cmdvar == ladyCmd.VAR_FLOATSQ)
						{
							s.setParamSq(i, subNow.getSq(intVN));
						}
						break;
			
					case ladySub.LType.intSq:
						cmdvar = (ladyCmd)subNow.Br.ReadByte();
						intVN = subNow.Br.ReadByte();
						if (cmdvar == ladyCmd.GEN_INTSQ)
						{
							s.setParamSq(i, mladyGrap.genSub.getSq(intVN));
						}
						else if (cmdvar == ladyCmd.VAR_INTSQ)
						{
							s.setParamSq(i, subNow.getSq(intVN));
						}
						break;

				}
			}

			// The caller's position after its argument bytes is saved and then restored after the
			// call. This lets the caller continue correctly even when s is the same ladySub as
			// subNow and Execute moves that shared counter.
			intPC = subNow.ProgramCt;

			s.VariableBaseSet();

			Execute(s);

			s.VariableBaseFree();
			subNow.ProgramCt = intPC;

		}



		/// <summary>
		/// Consumes a call's argument bytes without running the sub, for a GROUP that replays an
		/// earlier recording. Numeric arguments are still fully evaluated to move past them, and
		/// array arguments take two bytes each.
		/// </summary>
		private void RunSubSkip(ladySub s, ladySub subNow)
		{
			for (int i = 0; i < s.paramCount; i++)
			{
				switch (s.getValueType(i))
				{
					case ladySub.LType.Int:
					case ladySub.LType.Float:
						popSingle(subNow);
						break;
		
					case ladySub.LType.floatSq:
						subNow.Br.ReadByte();
						subNow.Br.ReadByte(); //VariableNo

						break;
			
					case ladySub.LType.intSq:
						subNow.Br.ReadByte(); 
						subNow.Br.ReadByte(); 
						break;

				}
			}

		}

		/// <summary>
		/// Function call inside an expression: it reads the sub number byte, binds the arguments as
		/// RunSub does, runs the sub, and returns the value of the last local variable at index
		/// localCount - 1, so a function with three locals returns local 2.
		/// </summary>
		private float RunFunction(ladySub subNow)
		{
			ladySub s;
			int intSubNo; 
			ladyCmd cmdvar;
			int intVN;

			float sngRes = 0;

			intSubNo = subNow.Br.ReadByte();
			s = mcolSub[intSubNo];

			s.ReVariables();

			for (int i = 0; i < s.paramCount; i++)
			{
				switch (s.getValueType(i))
				{
					case ladySub.LType.Int:
					case ladySub.LType.Float:
						s.setParamCore(i, popSingle(subNow));
						break;

					case ladySub.LType.floatSq:
						cmdvar = (ladyCmd)subNow.Br.ReadByte();
						intVN = subNow.Br.ReadByte();
						if (cmdvar == ladyCmd.GEN_FLOATSQ)
						{
							s.setParamSq(i, mladyGrap.genSub.getSq(intVN));
						}
						else if (cmdvar == ladyCmd.VAR_FLOATSQ)
						{
							s.setParamSq(i, subNow.getSq(intVN));
						}
						break;

					case ladySub.LType.intSq:
						cmdvar = (ladyCmd)subNow.Br.ReadByte();
						intVN = subNow.Br.ReadByte();
						if (cmdvar == ladyCmd.GEN_INTSQ)
						{
							s.setParamSq(i, mladyGrap.genSub.getSq(intVN));
						}
						else if (cmdvar == ladyCmd.VAR_INTSQ)
						{
							s.setParamSq(i, subNow.getSq(intVN));
						}
						break;

				}
			}

			s.VariableBaseSet();

			Execute(s);

			// The return value is read from the last local; a failure reading it sets the flag.
			mboolException = s.getValue(s.localCount - 1, ref sngRes);

			s.VariableBaseFree();
			return sngRes;
		}



		/// <summary>
		/// Runs a separator sub on ladyGrap with separator mode on, so its statements use the
		/// separator commands and variables. A missing sub sets the error flag and runs nothing.
		/// </summary>
		public void RunSeparator(int SubNo, ladyGraphicsPanel ladyGrap)
		{
			mladyGrap = ladyGrap;
			ladySub s = mcolSub[SubNo];
			if (s == null)
			{
				mboolException = true;
				return;
			}

			// The mode must be switched on before Execute and off after it, because popSingle,
			// Execute and SetSystemVariable all test it.
			mboolSeparator = true;
			mladyGrap.SkipResetSepa();

			SepaPhysical = s.Physical;

			s.ReVariables();
			s.VariableBaseSet();
			Execute(s);
			s.VariableBaseFree();

			mboolSeparator = false;

		}

		/// <summary>
		/// Flexor counterpart of RunSeparator, with the same steps; only the shared bend commands
		/// and Real variables are available, and no Physical is taken.
		/// </summary>
		public void RunFlexor(int SubNo, ladyGraphicsPanel ladyGrap)
		{
			mladyGrap = ladyGrap;
			ladySub s = mcolSub[SubNo];
			if (s == null)
			{
				mboolException = true;
				return;
			}

			mboolFlexor = true;
			s.ReVariables();
			s.VariableBaseSet();
			Execute(s);
			s.VariableBaseFree();

			mboolFlexor = false;
		}


		/// <summary>
		/// Reads subs until an ENDD byte, passing each sub's leading kind byte to ladySub.Load
		/// along with the reader. mcolSub grows by one per sub, so a sub's position in the stream
		/// is the sub number that call opcodes use. A sub of kind SUB_GENERAL also becomes genSub,
		/// and if several appear the last one wins.
		/// </summary>
		public void Load(BinaryReader fr)
		{
			ladyCmd ladycmd;

			int intSubNo = 0;

			while (true)
			{
				ladycmd = (ladyCmd)fr.ReadByte();

				if (ladycmd == ladyCmd.ENDD)
				{
					break;
				}

				// Array.Resize creates the array for the first sub when mcolSub is null.
				System.Array.Resize(ref mcolSub, intSubNo + 1);

				mcolSub[intSubNo] = new ladySub();
				mcolSub[intSubNo].Load(ladycmd, fr);

				if (ladycmd == ladyCmd.SUB_GENERAL)
				{
					genSub = mcolSub[intSubNo];
				}

				intSubNo++;
			}



		} //public void Load(BinaryReader fr) end


		//@SYSTEM
		private bool SetSystemVariable(ladyCmd cmdName, float sngVal)
		{
			// Returns true on failure and false on success. Names valid in every mode come first:
			// the three arguments are writable, while the random and date-time values are
			// read-only.
			switch (cmdName)
			{
				case ladyCmd.RND:
				case ladyCmd.SEED:
					return true;

				case ladyCmd.ARG0:
					mladyGrap.arg0 = sngVal;
					return false;
				case ladyCmd.ARG1:
					mladyGrap.arg1 = sngVal;
					return false;
				case ladyCmd.ARG2:
					mladyGrap.arg2 = sngVal;
					return false;


				case ladyCmd.DATETIMEX:
				case ladyCmd.DATETIMEY:
				case ladyCmd.DATETIMEZ:
					return true;

			}

			// Outside separator and flexor subs, only rotation, scale, Bendy and TexTheta are
			// writable. Every other name, known or not, returns true here, so the later groups are
			// never reached in drawing mode.
			if (!mboolSeparator && !mboolFlexor)
			{

				switch (cmdName)
				{
					case ladyCmd.CURX:
					case ladyCmd.CURY:
					case ladyCmd.CURZ:
						return true;

					case ladyCmd.ROTX:
						mladyGrap.rotX = sngVal;
						return false;

					case ladyCmd.ROTY:
						mladyGrap.rotY = sngVal;
						return false;

					case ladyCmd.ROTZ:
						mladyGrap.rotZ = sngVal;
						return false;

					case ladyCmd.SCAX:
						// The panel's scale setters report their own failure.
						return mladyGrap.scaX(sngVal);

					case ladyCmd.SCAY:
						return mladyGrap.scaY(sngVal);

					case ladyCmd.SCAZ:
						return mladyGrap.scaZ(sngVal);

					case ladyCmd.BENDY:
						mladyGrap.Bendy = sngVal;
						return false;

					case ladyCmd.TEXTHETA:
						mladyGrap.TexTheta = sngVal;
						return false;

					case ladyCmd.SUNX:
					case ladyCmd.SUNY:
					case ladyCmd.SUNZ:
					case ladyCmd.SUNDIAL:
					case ladyCmd.TEMPERATURE:
					case ladyCmd.RAIN:
					case ladyCmd.SNOW:
					case ladyCmd.LATITUDE:
					case ladyCmd.HEIGHT:
					case ladyCmd.DEPTH:
					case ladyCmd.WHERE:
						return true;

					default:
						return true;

				}
			}


			// Names writable by both separator and flexor subs.
			switch (cmdName)
			{

				case ladyCmd.STAA:
					mladyGrap.RealStaA = sngVal;
					return false;

				case ladyCmd.STAB:
					mladyGrap.RealStaB = sngVal;
					return false;

				case ladyCmd.BENDROTX:
					mladyGrap.BendRotX = sngVal;
					return false;

				case ladyCmd.BENDROTY:
					mladyGrap.BendRotY = sngVal;
					return false;

				case ladyCmd.BENDROTZ:
					mladyGrap.BendRotZ = sngVal;
					return false;

				case ladyCmd.STRETCH:
					mladyGrap.RealStretch = sngVal;
					return false;

				case ladyCmd.MORPHTIME:
					mladyGrap.RealMorphTime = sngVal;
					return false;

				case ladyCmd.FOODCHAIN:
					// Stored as an int, with halves rounded to even, so 2.5 becomes 2.
					mladyGrap.RealFoodChain = System.Convert.ToInt32(sngVal);
					return false;

			}

			// Separator-only names; APART is read-only.
			if (this.mboolSeparator)
			{
				//@Separator
				switch (cmdName)
				{
					case ladyCmd.APART:
						return true;

					case ladyCmd.SPEEDX:
						return mladyGrap.SepaSpeedX(sngVal);

					case ladyCmd.SPEEDY:
						return mladyGrap.SepaSpeedY(sngVal);

					case ladyCmd.SPEEDZ:
						return mladyGrap.SepaSpeedZ(sngVal);
				}
			}
			// Any name not handled above, including separator names used in a flexor sub, fails.
			return true;
		}

	}
}
