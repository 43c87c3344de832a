using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.DirectX;
using static Planet.Lib;

namespace Planet.ALife
{
	/// <summary>
	/// owl言語のインタープリタ（モデルごとに一つ、命ごとの状態は brainData）
	/// </summary>
	/// <remarks>
	/// コンパイル済みファイル: { 種類byte, owlSub見出し, (MSG_ROUTINEなら)メッセージ名string } … ENDD, Int32 コード長, コード
	/// 主ルーチンは最初の SUB_ROUTINE。式は逆ポーランドで ENDD 終わり。一引数の関数はスタックから、
	/// 多引数の関数は後ろに続く式から引数を取る。ブロックは Int16 の長さの後に続き ENDD（ループは ENDD_LOOP、サブは SUB_END）で終わる。
	/// </remarks>
	internal class owlInterpreter
	{
		/// <summary>
		/// Order matters, because operators take Math.Max of the kinds. Any Life operand makes the
		/// result Life; otherwise any Vector3 operand makes it Vector3.
		/// </summary>
		public enum Dkind { Sngle, Vector3, Life }

		#region brainData
		/// <summary>命ごとの脳の状態</summary>
		public class brainData
		{
			/// <summary>
			/// Globals occupy slots 0 to genSub.localCount, with the running sub's locals above
			/// them. Length may exceed StackPt.
			/// </summary>
			public object[] Stack;
			public int StackPt;
			public int Exception;
			public string Error = "";
			/// <summary>
			/// -1 means no error location. Otherwise it holds the code offset of the statement that
			/// failed first.
			/// </summary>
			public int Position = -1;

			internal clsLife Life;
			internal Dictionary<int, int> Machine = new Dictionary<int, int>();	// MACHINEの位置→今の状態番号
			internal int State;
			internal float Fuzzy;
			internal float Wait;		// WAITの残り秒
			internal int MsgCount;		// このフレームに受けたメッセージ数

			public brainData(clsLife Life)
			{
				this.Life = Life;
				brainInit();
			}

			public void brainInit()
			{
				Stack = null;
				StackPt = 0;
				Exception = 0;
				Error = "";
				Position = -1;
				Machine.Clear();
				State = -1;
				Fuzzy = 0;
				Wait = 0;
			}

			/// <summary>
			/// Must read exactly what EggFileSave writes, in the same order. A count of 0 reloads
			/// Stack as null, so the next Call creates the globals again. An ENDD tag matches no
			/// case and leaves the slot null.
			/// </summary>
			public void EggFileOpen(BinaryReader fr)
			{
				StackPt = fr.ReadInt32();
				Stack = StackPt == 0 ? null : new object[StackPt];
				for (int i = 0; i < StackPt; i++)
				{
					switch ((owlCmd)fr.ReadByte())
					{
						case owlCmd.VAR_INT:
							Stack[i] = new owlSub.IntValue { Value = fr.ReadInt32() };
							break;
						case owlCmd.VAR_FLOAT:
							Stack[i] = new owlSub.SngValue { Value = fr.ReadSingle() };
							break;
						case owlCmd.VAR_INTSQ:
							int[] colInt = new int[fr.ReadInt32()];
							for (int j = 0; j < colInt.Length; j++) colInt[j] = fr.ReadInt32();
							Stack[i] = new owlSub.IntValueSq { Value = colInt };
							break;
						case owlCmd.VAR_FLOATSQ:
							float[] colSng = new float[fr.ReadInt32()];
							for (int j = 0; j < colSng.Length; j++) colSng[j] = fr.ReadSingle();
							Stack[i] = new owlSub.SngValueSq { Value = colSng };
							break;
						case owlCmd.VAR_VECTOR:
							Stack[i] = new owlSub.VectorValue { Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle()) };
							break;
						case owlCmd.VAR_LIFE:
							Stack[i] = new owlSub.LifeValue { Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle()) };
							break;
					}
				}
				Exception = fr.ReadInt32();
				Error = fr.ReadString();
				Position = fr.ReadInt32();
				Machine.Clear();
				for (int i = fr.ReadInt32(); i > 0; i--)
				{
					Machine[fr.ReadInt32()] = fr.ReadInt32();
				}
				State = fr.ReadInt32();
				Fuzzy = fr.ReadSingle();
				Wait = fr.ReadSingle();
			}

			public void EggFileSave(BinaryWriter fw)
			{
				// フレームの間はグローバル変数だけがスタックにある
				int intCount = Stack == null ? 0 : StackPt;
				fw.Write(intCount);
				for (int i = 0; i < intCount; i++)
				{
					object o = Stack[i];
					if (o is owlSub.IntValue)
					{
						fw.Write((byte)owlCmd.VAR_INT);
						fw.Write(((owlSub.IntValue)o).Value);
					}
					else if (o is owlSub.SngValue)
					{
						fw.Write((byte)owlCmd.VAR_FLOAT);
						fw.Write(((owlSub.SngValue)o).Value);
					}
					else if (o is owlSub.IntValueSq)
					{
						fw.Write((byte)owlCmd.VAR_INTSQ);
						fw.Write(((owlSub.IntValueSq)o).Value.Length);
						foreach (int v in ((owlSub.IntValueSq)o).Value) fw.Write(v);
					}
					else if (o is owlSub.SngValueSq)
					{
						fw.Write((byte)owlCmd.VAR_FLOATSQ);
						fw.Write(((owlSub.SngValueSq)o).Value.Length);
						foreach (float v in ((owlSub.SngValueSq)o).Value) fw.Write(v);
					}
					else if (o is owlSub.VectorValue)
					{
						fw.Write((byte)owlCmd.VAR_VECTOR);
						Lib.WriteVector3(fw, ((owlSub.VectorValue)o).Value);
					}
					else if (o is owlSub.LifeValue)
					{
						fw.Write((byte)owlCmd.VAR_LIFE);
						Lib.WriteVector3(fw, ((owlSub.LifeValue)o).Value);
					}
					else
					{
						// Unknown contents are written as a bare tag with no payload.
						fw.Write((byte)owlCmd.ENDD);
					}
				}
				fw.Write(Exception);
				fw.Write(Error);
				fw.Write(Position);
				fw.Write(Machine.Count);
				foreach (KeyValuePair<int, int> kv in Machine)
				{
					fw.Write(kv.Key);
					fw.Write(kv.Value);
				}
				fw.Write(State);
				fw.Write(Fuzzy);
				fw.Write(Wait);
			}
		}
		#endregion

		/// <summary>
		/// Size of the ring-shaped expression stack mVal/mKind.
		/// </summary>
		private const int CALSTACKMAX = 30;
		private const int MSGMAX = 100;		// 一フレームに一つの命が受けるメッセージの上限（送り合いの無限ループ防止）

		private clsALife mALife;
		private string mName = "";
		private string mProgram = Lib.newOwlProgram;
		private byte[] mImage;
		private owlSub[] mcolSub;
		private owlSub genSub;
		private owlSub mainSub;
		private BinaryReader mCode;
		private Dictionary<string, owlMsg> mcolMsgName = new Dictionary<string, owlMsg>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<owlMsg, owlSub> mcolMsgSub = new Dictionary<owlMsg, owlSub>();
		private Vector3 mModelVariable;
		/// <summary>
		/// One generator per model, shared by all its lives. RANDOMIZE reseeds it for all of them.
		/// </summary>
		private Random mRnd = new Random();

		// 実行中の命
		private brainData mBrain;
		/// <summary>
		/// Set by Call for the life being run. One interpreter runs all lives of its model in turn,
		/// so these hold only during a Call.
		/// </summary>
		private clsLife mLife;
		private float mStepTime;
		private clsALife.MessageData mMsg;
		private string mDebug;
		private int mStop;			// 0:実行中 1:BREAK 2:MACHINE_EXIT 3:停止（WAIT・自分を消した）
		private int mintStackCt;

		private Vector3[] mVal = new Vector3[CALSTACKMAX + 1];
		private Dkind[] mKind = new Dkind[CALSTACKMAX + 1];
		private int mStackPt;

		public owlInterpreter(clsALife ALife)
		{
			mALife = ALife;
		}

		public string Name
		{
			get { return mName; }
			set { mName = value; }
		}

		public bool ProgramReaded
		{
			get { return mImage != null; }
		}

		/// <summary>ソーステキスト（コンパイラ用に保持するだけ）</summary>
		public string Program
		{
			get { return mProgram; }
			set { mProgram = value; }
		}

		#region Load / Egg
		/// <summary>
		/// Positions in mCode are offsets inside the code block, which is what Pc and the block
		/// lengths use. The stream must be seekable, because the section is reread into mImage.
		/// </summary>
		public void Load(BinaryReader fr)
		{
			long lngStart = fr.BaseStream.Position;
			List<owlSub> colSub = new List<owlSub>();
			genSub = null;
			mainSub = null;
			mcolMsgName.Clear();
			mcolMsgSub.Clear();
			int intUser = 100;		// ユーザーメッセージの番号

			while (true)
			{
				owlCmd cmd = (owlCmd)fr.ReadByte();
				if (cmd == owlCmd.ENDD)
				{
					break;
				}
				owlSub s = new owlSub();
				s.Load(cmd, fr);
				colSub.Add(s);
				switch (cmd)
				{
					case owlCmd.SUB_GENERAL:
						genSub = s;
						break;
					case owlCmd.SUB_ROUTINE:
						// Only the first SUB_ROUTINE is the main routine. With none, Call returns
						// at once.
						if (mainSub == null) mainSub = s;
						break;
					case owlCmd.MSG_ROUTINE:
						// 既定のメッセージ名はその番号、他はユーザーメッセージ
						string strName = fr.ReadString();
						owlMsg msg;
						// A name parsing to an owlMsg above USER_MESSAGE keeps that value. Any
						// other name gets the next number from 100 up, in file order. Numbers are
						// per model, so SENDMESSAGE resolves names against the receiver.
						if (!Enum.TryParse(strName, true, out msg) || msg <= owlMsg.USER_MESSAGE || msg.ToString().StartsWith("DUMMY"))
						{
							msg = (owlMsg)intUser++;
						}
						// A repeated name overwrites the earlier entry, though it still uses up a
						// number.
						mcolMsgName[strName] = msg;
						mcolMsgSub[msg] = s;
						break;
				}
			}
			mcolSub = colSub.ToArray();
			mCode = new BinaryReader(new MemoryStream(fr.ReadBytes(fr.ReadInt32())));

			// Egg保存用にファイルの姿のまま取っておく
			long lngEnd = fr.BaseStream.Position;
			fr.BaseStream.Position = lngStart;
			mImage = fr.ReadBytes((int)(lngEnd - lngStart));
		}

		/// <summary>
		/// Layout: name, source, a flag, then the length-prefixed image from EggFileSave, then the
		/// model variable.
		/// </summary>
		public void EggFileOpen(BinaryReader fr)
		{
			mName = fr.ReadString();
			mProgram = fr.ReadString();
			if (fr.ReadBoolean())
			{
				Load(new BinaryReader(new MemoryStream(fr.ReadBytes(fr.ReadInt32()))));
			}
			mModelVariable = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
		}

		public void EggFileSave(BinaryWriter fw)
		{
			fw.Write(mName);
			fw.Write(mProgram);
			fw.Write(mImage != null);
			if (mImage != null)
			{
				fw.Write(mImage.Length);
				fw.Write(mImage);
			}
			Lib.WriteVector3(fw, mModelVariable);
		}

		public owlMsg NameToOwlMsg(string Name)
		{
			owlMsg msg;
			return mcolMsgName.TryGetValue(Name, out msg) ? msg : owlMsg.COMMAND_NOT_FOUND;
		}
		#endregion

		#region Run
		/// <summary>毎フレーム主ルーチンを実行する</summary>
		public void Run(float StepTime, brainData Brain, ref string strDebug)
		{
			// Reset even while waiting. OnMessage does not check Wait, so handlers still run
			// during a WAIT.
			Brain.MsgCount = 0;
			if (Brain.Wait > 0)
			{
				Brain.Wait -= StepTime;
				return;
			}
			Call(StepTime, Brain, null, mainSub, ref strDebug);
		}

		/// <summary>メッセージのハンドラを実行する</summary>
		public void OnMessage(float StepTime, clsALife.MessageData msg, brainData Brain, ref string strDebug)
		{
			owlSub s;
			// Counts every message, handled or not. From the 101st until the next Run, nothing is
			// handled.
			if (++Brain.MsgCount <= MSGMAX && mcolMsgSub.TryGetValue(msg.Message, out s))
			{
				Call(StepTime, Brain, msg, s, ref strDebug);
			}
		}

		private void Call(float StepTime, brainData Brain, clsALife.MessageData msg, owlSub s, ref string strDebug)
		{
			if (s == null)
			{
				return;
			}
			mBrain = Brain;
			mLife = Brain.Life;
			mStepTime = StepTime;
			mMsg = msg;
			mDebug = strDebug;
			mStop = 0;
			mintStackCt = 0;

			// グローバル変数は命ごとに一度だけ作る
			if (Brain.Stack == null)
			{
				Brain.Stack = new object[0];
				Brain.StackPt = 0;
				if (genSub != null)
				{
					Grow(genSub);
					genSub.ReVariables(Brain);
				}
			}
			// Every call drops all locals above the globals; with 3 globals, StackPt starts each
			// call at 3.
			if (genSub != null)
			{
				genSub.StackBase = 0;
				Brain.StackPt = genSub.localCount;
			}

			Dkind k;
			RunSub(s, null, out k);
			// Exception is never cleared here, and Execute runs nothing while it is set. After an
			// error the brain stays stopped until brainInit.
			if (Brain.Exception != 0 && Brain.Error == "")
			{
				Brain.Error = ErrorText(Brain.Exception);
			}
			strDebug = mDebug;
		}

		private static string ErrorText(int intException)
		{
			switch (intException)
			{
				case 1: return "演算エラー";
				case 2: return "呼出しが深すぎます";
				case 3: return "不正なコードです";
				case 4: return "配列の範囲外です";
				case 5: return "書き込めない変数です";
				case 7: return "生物がいません";
				case 8: return "Ecosphereの値が不正です";
				case 9: return "DestinationKindの値が不正です";
				default: return "プロパティの指定が不正です";
			}
		}

		/// <summary>サブルーチン・関数を呼出す（引数は枠を作る前に全部評価する）</summary>
		private Vector3 RunSub(owlSub s, owlSub subNow, out Dkind k)
		{
			// Arguments are evaluated in the caller's frame before Grow and ReVariables change it.
			// Sequence parameters take a variable reference (kind byte, then index byte), not an
			// expression.
			object[] colArg = new object[s.paramCount];
			for (int i = 0; i < colArg.Length; i++)
			{
				switch (s.getValueType(i))
				{
					case owlSub.LType.intSq:
					case owlSub.LType.floatSq:
						owlSub subVar = Rb() >= owlCmd.GEN_INT ? genSub : subNow;
						colArg[i] = subVar.getSq(mBrain, mCode.ReadByte());
						break;
					default:
						colArg[i] = popValue(subNow, out k);
						break;
				}
			}

			Grow(s);
			s.ReVariables(mBrain);
			for (int i = 0; i < colArg.Length; i++)
			{
				switch (s.getValueType(i))
				{
					case owlSub.LType.intSq:
					case owlSub.LType.floatSq:
						s.setParamSq(mBrain, i, colArg[i]);
						break;
					case owlSub.LType.vector:
						s.setParamVector(mBrain, i, (Vector3)colArg[i]);
						break;
					case owlSub.LType.life:
						s.setParamLife(mBrain, i, (Vector3)colArg[i]);
						break;
					default:
						s.setParamCore(mBrain, i, ((Vector3)colArg[i]).X);
						break;
				}
			}

			// Saved and restored because FUNCTION_NO calls happen in the middle of an expression.
			int intPC = Pc;
			int intOld = s.VariableBaseSet(mBrain);
			Pc = s.StartPt;
			Execute(s);
			// BREAK ends only this sub. MACHINE_EXIT and the stop code pass on to the caller.
			if (mStop == 1) mStop = 0;

			Vector3 v = new Vector3(0, 0, 0);
			k = Dkind.Sngle;
			if (s.SubType >= owlSub.LType.Int && mBrain.Exception == 0)
			{
				s.getFunction(mBrain, out v, out k);
			}
			s.VariableBaseFree(mBrain, intOld);
			Pc = intPC;
			return v;
		}

		private void Grow(owlSub s)
		{
			if (mBrain.Stack.Length < mBrain.StackPt + s.localCount)
			{
				// 32 spare slots so nested calls rarely resize.
				Array.Resize(ref mBrain.Stack, mBrain.StackPt + s.localCount + 32);
			}
		}
		#endregion

		#region code
		private int Pc
		{
			get { return (int)mCode.BaseStream.Position; }
			set { mCode.BaseStream.Position = value; }
		}

		private owlCmd Rb()
		{
			return (owlCmd)mCode.ReadByte();
		}

		/// <summary>次がcmdなら読み進める</summary>
		private bool Next(owlCmd cmd)
		{
			if (Rb() == cmd) return true;
			// Only one byte was read, so stepping back one restores the position.
			Pc--;
			return false;
		}

		private void Check(owlCmd cmd)
		{
			// A mismatch records error 3 but reading goes on. Callers stop on the exception.
			if (Rb() != cmd) mBrain.Exception = 3;
		}

		/// <summary>Int16の長さを読み、ブロックの先頭を返す</summary>
		private int Block(out int intEnd)
		{
			int intLen = mCode.ReadInt16();
			intEnd = Pc + intLen;
			return Pc;
		}

		private void Skip()
		{
			int intEnd;
			Block(out intEnd);
			Pc = intEnd;
		}

		private string popString()
		{
			return Next(owlCmd.STR_VAL) ? mCode.ReadString() : null;
		}
		#endregion

		#region Execute
		private void Execute(owlSub subNow)
		{
			// Decremented at the end even on error, so nesting stays balanced. More than 1500
			// nested Executes gives error 2.
			if (++mintStackCt > 1500)
			{
				mBrain.Exception = 2;
			}
			while (mBrain.Exception == 0 && mStop == 0)
			{
				int intPt = Pc;
				owlCmd cmd = Rb();
				if (cmd == owlCmd.ENDD || cmd == owlCmd.ENDD_LOOP || cmd == owlCmd.SUB_END)
				{
					break;
				}
				try
				{
					// Any exception from the statement, including the throw at the end of
					// popValue, becomes error 1 unless a code is already set.
					Statement(cmd, subNow);
				}
				catch
				{
					// 式のエラー・演算エラーはその文で止める
					if (mBrain.Exception == 0) mBrain.Exception = 1;
				}
				// Only the first failing statement is recorded.
				if (mBrain.Exception != 0 && mBrain.Position == -1)
				{
					mBrain.Position = intPt;
				}
			}
			mintStackCt--;
		}

		private void Statement(owlCmd cmd, owlSub subNow)
		{
			Dkind k;
			Vector3 v;
			float f, fltLimit, fltStep;
			int intBody, intEnd, n;
			owlSub s;
			string str;
			clsLife Life;

			switch (cmd)
			{
				case owlCmd.SUB_NO:
					RunSub(mcolSub[mCode.ReadByte()], subNow, out k);
					break;

				case owlCmd.SETT:
					setValue(subNow);
					break;

				case owlCmd.FORRX:
					// The variable is written before the limit test, so after 1 to 3 step 1 it
					// holds 4. The sign of the step picks the test; a step of 0 repeats until the
					// body stops.
					s = Rb() >= owlCmd.GEN_INT ? genSub : subNow;
					n = mCode.ReadByte();
					f = popSingle(subNow);
					Check(owlCmd.FORR_CHECK);
					fltLimit = popSingle(subNow);
					fltStep = popSingle(subNow);
					intBody = Block(out intEnd);
					while (mBrain.Exception == 0)
					{
						s.setValue(mBrain, n, ref f);
						if (fltStep >= 0 ? f > fltLimit : f < fltLimit) break;
						if (!Body(subNow, intBody)) break;
						f += fltStep;
					}
					Pc = intEnd;
					break;

				case owlCmd.FOREACHMODEL:
				case owlCmd.FOREACHLIFE:
				case owlCmd.FOREACHPARTS:
				case owlCmd.FOREACHRANGE:
					s = Rb() >= owlCmd.GEN_INT ? genSub : subNow;
					n = mCode.ReadByte();
					// IDs are collected before the body runs, so lives created by the body are not
					// visited.
					List<Vector3> colID = new List<Vector3>();
					switch (cmd)
					{
						case owlCmd.FOREACHMODEL:
							for (int i = 0; i < mALife.ModelCount; i++) colID.Add(new Vector3(mALife.Model(i).ID, -1, -1));
							break;
						case owlCmd.FOREACHLIFE:
							lifPrimitives Model = mALife.GetModel(popInt(subNow));
							if (Model != null) foreach (int Key in Model.colLife.Keys) colID.Add(new Vector3(Model.ID, Key, -1));
							break;
						case owlCmd.FOREACHPARTS:
							v = popValue(subNow, out k);
							Life = GetLifeID(v);
							if (Life != null)
							{
								for (int p = Life.PartsIDCheck(0); p < Life.PartsCount; p = Life.PartsIDCheck(p + 1)) colID.Add(new Vector3(v.X, v.Y, p));
							}
							break;
						default:
							v = popValue(subNow, out k);
							f = popSingle(subNow);
							// Only clsLife packs are collected. The handler is attached for this
							// one RangeTest only.
							SpherePackFactory.RangeCallbackHandler h = (pack, dir, dist) => { if (pack is clsLife) colID.Add(new Vector3(((clsLife)pack).lifPrms.ID, ((clsLife)pack).ID, -1)); };
							mALife.Factory.RangeCallbackEvent += h;
							mALife.Factory.RangeTest(v, f);
							mALife.Factory.RangeCallbackEvent -= h;
							break;
					}
					// Relies on each FOREACH opcode being followed in owlCmd by its check opcode.
					Check(cmd + 1);
					intBody = Block(out intEnd);
					foreach (Vector3 ID in colID)
					{
						// 途中で消えた命は飛ばす
						if (ID.Y != -1 && GetLifeID(ID) == null) continue;
						s.setLife(mBrain, n, ID);
						if (!Body(subNow, intBody)) break;
					}
					Pc = intEnd;
					break;

				case owlCmd.REPEAT:
					n = popInt(subNow);
					Check(owlCmd.REPEAT_CHECK);
					intBody = Block(out intEnd);
					// A count of 0 or less runs the body no times.
					for (int i = 0; i < n; i++)
					{
						if (!Body(subNow, intBody)) break;
					}
					Pc = intEnd;
					break;

				case owlCmd.WHILEE:
					// The condition is reread from here every round. Its block length is read even
					// when it fails, so intEnd is always valid.
					n = Pc;
					do
					{
						Pc = n;
						f = popSingle(subNow);
						intBody = Block(out intEnd);
					}
					while (f != 0 && Body(subNow, intBody));
					Pc = intEnd;
					break;

				case owlCmd.DOWHILE:
					// DOWHILE Int16 本体 Int16 条件式
					intBody = Block(out intEnd);
					do
					{
						bool b = Body(subNow, intBody);
						// Moves to the condition's length field. On BREAK the condition is skipped
						// unevaluated.
						Pc = intEnd;
						if (!b)
						{
							Skip();
							break;
						}
						mCode.ReadInt16();
					}
					while (popSingle(subNow) != 0 && mBrain.Exception == 0);
					break;

				case owlCmd.IF_THEN:
					Clauses(subNow, cmd, null);
					break;

				case owlCmd.SELECTT:
					v = popValue(subNow, out k);
					// The selector is compared as a whole vector. Scalars are broadcast, so a case
					// of 2 matches a scalar 2.
					Clauses(subNow, Rb(), v);
					break;

				case owlCmd.MACHINE:
					Machine(subNow);
					break;

				case owlCmd.MACHINE_EXIT:
					mStop = 2;
					break;

				case owlCmd.BREAK:
					mStop = 1;
					break;

				case owlCmd.WAIT:
					// Ends this call. Run then skips the main routine while Wait > 0, lowering it
					// by StepTime each frame.
					mBrain.Wait = popSingle(subNow);
					mStop = 3;
					break;

				case owlCmd.TOPICS:
					break;

				case owlCmd.SHOW:
					str = popString();
					if (str == null)
					{
						v = popValue(subNow, out k);
						// A scalar shows only X, since its three components are equal.
						str = k == Dkind.Sngle ? v.X.ToString() : "(" + v.X + ", " + v.Y + ", " + v.Z + ")";
					}
					mDebug += str + "\r\n";
					break;

				//------------- 命の操作
				case owlCmd.UP:
					mLife.UpDown(popSingle(subNow));
					break;
				case owlCmd.DOWN:
					mLife.UpDown(-popSingle(subNow));
					break;
				case owlCmd.RIGHT:
					mLife.RightLeft(popSingle(subNow));
					break;
				case owlCmd.LEFT:
					mLife.RightLeft(-popSingle(subNow));
					break;
				case owlCmd.RIGHTBANK:
					mLife.RightLeftBank(popSingle(subNow), mStepTime);
					break;
				case owlCmd.LEFTBANK:
					mLife.RightLeftBank(-popSingle(subNow), mStepTime);
					break;
				case owlCmd.POSTURE:
					v = popValue(subNow, out k);
					mLife.Posture(v, popSingle(subNow));
					break;
				case owlCmd.RANDOMIZE:
					mRnd = new Random(popInt(subNow));
					break;
				case owlCmd.SETDESTINATION:
					n = popInt(subNow);
					v = popValue(subNow, out k);
					mLife.SetDestination(v, popValue(subNow, out k), (clsLife.DKind)n);
					break;
				case owlCmd.SETTARGET:
					n = popInt(subNow);
					mLife.TargetLife = popValue(subNow, out k);
					mLife.DestinationKind = (clsLife.DKind)n;
					break;
				case owlCmd.SETTERRITORY:
					mLife.TerritoryCenter = popValue(subNow, out k);
					mLife.TerritorySize = popSingle(subNow);
					break;
				case owlCmd.SETCHARM:
					mLife.CharmLife = popValue(subNow, out k);
					mLife.CharmSize = popSingle(subNow);
					break;
				case owlCmd.JOINT:
					mLife.Joint = popInt(subNow);
					break;

				//------------- メッセージ
				case owlCmd.SENDMESSAGE:
					// SENDMESSAGE 受け手の式 (STR_VAL 名前 | 番号の式)
					v = popValue(subNow, out k);
					lifPrimitives Receiver = mALife.GetModel((int)v.X);
					str = popString();
					// Names go through the receiver's table because user numbers are assigned per
					// model. An unknown name sends nothing.
					owlMsg msg = str == null ? (owlMsg)popInt(subNow) : Receiver == null ? owlMsg.COMMAND_NOT_FOUND : Receiver.NameToOwlMsg(str);
					if (msg != owlMsg.COMMAND_NOT_FOUND)
					{
						mALife.SendMessageID(msg, mLife.lifPrms.ID, mLife.ID, -1, (int)v.X, (int)v.Y, (int)v.Z);
					}
					break;
				case owlCmd.SENDRELATIVE:
				case owlCmd.SENDFRIEND:
				case owlCmd.SENDENEMY:
				case owlCmd.SENDTARGET:
				case owlCmd.SENDFOOD:
					str = popString();
					msg = str == null ? (owlMsg)popInt(subNow) : owlMsg.USER_MESSAGE;
					switch (cmd)
					{
						case owlCmd.SENDRELATIVE:
							if (str == null) mLife.setSendRelative(msg); else mLife.setSendRelative(str);
							break;
						case owlCmd.SENDFRIEND:
							if (str == null) mLife.setSendFriend(msg); else mLife.setSendFriend(str);
							break;
						case owlCmd.SENDENEMY:
							if (str == null) mLife.setSendEnemy(msg); else mLife.setSendEnemy(str);
							break;
						case owlCmd.SENDTARGET:
							if (str == null) mLife.setSendTarget(msg); else mLife.setSendTarget(str);
							break;
						default:
							if (str == null) mLife.setSendFood(msg); else mLife.setSendFood(str);
							break;
					}
					break;

				//------------- 生成・消去・アニメーション
				case owlCmd.DELETE:
					v = popValue(subNow, out k);
					Life = GetLifeID(v);
					if (Life == null)
					{
						mBrain.Exception = 7;
						break;
					}
					Life.lifPrms.DeleteLife(Life, (int)v.Z);
					// Only deleting its own whole life (Z = -1) stops the running script.
					if (Life == mLife && v.Z == -1) mStop = 3;
					break;
				case owlCmd.CREATE:
					// clsALife.AddLife と同じ手順
					lifPrimitives Prms = mALife.GetModel(popInt(subNow));
					v = popValue(subNow, out k);
					if (Prms == null)
					{
						mBrain.Exception = 7;
						break;
					}
					Life = Prms.Add(-1);
					Life.CreateLife(v, true);
					// When AddSearch refuses the new life, it is deleted again at once.
					if (mALife.Flock.AddSearch(Life))
					{
						mALife.Factory.Process();
					}
					else
					{
						Prms.DeleteLife(Life, -1);
					}
					break;
				case owlCmd.RUN:
					Life = GetLifeID(popValue(subNow, out k));
					n = popInt(subNow);
					if (Life is clsLady) ((clsLady)Life).LadyRun(n);
					break;
				case owlCmd.ANIMATION:
					mLife.ActionQue.ActionChange((clsAction.ActionKind)popInt(subNow));
					break;
				case owlCmd.ACTIONCHANGE:
					n = popInt(subNow);
					int intTo = popInt(subNow);
					mLife.ActionQue.ActionChange(n, intTo, popSingle(subNow));
					break;

				default:
					mBrain.Exception = 3;
					break;
			}
		}

		/// <summary>ループ本体を一回実行する。続けるならtrue</summary>
		private bool Body(owlSub subNow, int intBody)
		{
			Pc = intBody;
			Execute(subNow);
			if (mStop == 1)
			{
				mStop = 0;
				return false;
			}
			return mStop == 0 && mBrain.Exception == 0;
		}

		/// <summary>IF（sel == null）と SELECT の節を実行する</summary>
		/// <remarks>節: (ELSEIF_THEN|CASEE) Int16 条件式 Int16 本体、(ELSEE|CASE_ELSE) Int16 本体、IF_ENDIF|SELECT_END で終わる</remarks>
		private void Clauses(owlSub subNow, owlCmd cmd, Vector3? sel)
		{
			bool boolDone = false;
			// For IF, the first cmd is IF_THEN itself, read as a condition clause. Once a clause
			// has run, later conditions are skipped unevaluated.
			while (cmd != owlCmd.IF_ENDIF && cmd != owlCmd.SELECT_END && mBrain.Exception == 0 && mStop == 0)
			{
				bool b = !boolDone;
				if (cmd != owlCmd.ELSEE && cmd != owlCmd.CASE_ELSE)
				{
					if (boolDone)
					{
						Skip();
					}
					else
					{
						Dkind k;
						// The condition's length is not needed, since popValue stops at its ENDD.
						mCode.ReadInt16();
						Vector3 v = popValue(subNow, out k);
						b = sel == null ? v.X != 0 : v == sel.Value;
					}
				}
				int intEnd;
				Block(out intEnd);
				if (b && mBrain.Exception == 0)
				{
					boolDone = true;
					Execute(subNow);
				}
				Pc = intEnd;
				cmd = Rb();
			}
		}

		/// <summary>ファジー状態機械を一回まわす</summary>
		/// <remarks>MACHINE Int16 { STATE Int16 [FUZZY Int16 式] [ENTER|UPDATE|EXITT Int16 本体]… ENDD }… MACHINE_LOOP</remarks>
		private void Machine(owlSub subNow)
		{
			// The offset of the MACHINE opcode keys this machine's state in the brain.
			int intKey = Pc - 1;
			int intEnd, intOld, intNew = -1;
			Block(out intEnd);
			if (!mBrain.Machine.TryGetValue(intKey, out intOld)) intOld = -1;

			// 一番ファジー値の大きい状態を選ぶ（同じなら今の状態のまま）
			List<int> colState = new List<int>();
			float fltMax = float.MinValue;
			while (Rb() == owlCmd.STATE && mBrain.Exception == 0)
			{
				int intNext;
				colState.Add(Block(out intNext));
				float f = 0;
				if (Next(owlCmd.FUZZY))
				{
					mCode.ReadInt16();
					f = popSingle(subNow);
				}
				// A tie keeps the current state; otherwise the first state with the top value
				// wins. States without FUZZY count as 0. Example: values 0.2, 0.7, 0.7 stay in
				// state 2 when it is current; from state 0 they move to 1.
				if (f > fltMax || (f == fltMax && colState.Count - 1 == intOld))
				{
					fltMax = f;
					intNew = colState.Count - 1;
				}
				Pc = intNext;
			}

			if (intNew >= 0 && mBrain.Exception == 0)
			{
				mBrain.State = intNew;
				mBrain.Fuzzy = fltMax;
				// On a change, EXITT of the old state runs before the new state is stored and
				// ENTER runs. UPDATE runs every round.
				if (intNew != intOld)
				{
					if (intOld >= 0 && intOld < colState.Count) Handler(subNow, colState[intOld], owlCmd.EXITT);
					mBrain.Machine[intKey] = intNew;
					Handler(subNow, colState[intNew], owlCmd.ENTER);
				}
				Handler(subNow, colState[intNew], owlCmd.UPDATE);
			}
			if (mStop == 2)
			{
				mStop = 0;
				// Forgetting the state makes the next round start fresh and run ENTER again.
				mBrain.Machine.Remove(intKey);
			}
			Pc = intEnd;
		}

		private void Handler(owlSub subNow, int intState, owlCmd cmd)
		{
			// Runs the first handler block of the requested kind and skips the rest up to the
			// state's ENDD.
			Pc = intState;
			while (mStop == 0 && mBrain.Exception == 0)
			{
				owlCmd c = Rb();
				if (c == owlCmd.ENDD) break;
				int intEnd;
				Block(out intEnd);
				if (c == cmd)
				{
					Execute(subNow);
					break;
				}
				Pc = intEnd;
			}
		}

		/// <summary>SETT: 代入先の種類byte（VAR_*|GEN_*、他はシステム変数）と変数番号の後に式</summary>
		private void setValue(owlSub subNow)
		{
			Dkind k;
			owlCmd cmdVar = Rb();
			// Relies on owlCmd order: codes below VAR_INT are system variables, and codes from
			// GEN_INT up are globals.
			if (cmdVar < owlCmd.VAR_INT)
			{
				SetSystem(cmdVar, popValue(subNow, out k));
				return;
			}
			owlSub s = cmdVar >= owlCmd.GEN_INT ? genSub : subNow;
			int n = mCode.ReadByte();
			float f;
			switch (s.getValueType(n))
			{
				case owlSub.LType.intSq:
				case owlSub.LType.floatSq:
					// The index expression comes first, then the value. An index out of range
					// gives error 4.
					int i = popInt(subNow);
					f = popSingle(subNow);
					if (s.setValueSq(mBrain, n, i, ref f) != 0) mBrain.Exception = 4;
					break;
				case owlSub.LType.vector:
					owlLifeDot dot = (owlLifeDot)mCode.ReadByte();
					s.setVector(mBrain, n, dot, popValue(subNow, out k));
					break;
				case owlSub.LType.life:
					dot = (owlLifeDot)mCode.ReadByte();
					s.setLife(mCode, mALife, mBrain, n, dot, popValue(subNow, out k));
					break;
				default:
					f = popSingle(subNow);
					s.setValue(mBrain, n, ref f);
					break;
			}
		}
		#endregion

		#region 式
		/// <summary>
		/// Reads one expression up to its ENDD and returns the value on top. When an error is set,
		/// the loop ends and the throw aborts the statement.
		/// </summary>
		private Vector3 popValue(owlSub subNow, out Dkind k)
		{
			Vector3 v, w;
			Dkind kw;
			float f;
			int n;
			owlSub s;

			while (mBrain.Exception == 0)
			{
				owlCmd cmd = Rb();
				switch (cmd)
				{
					case owlCmd.ENDD:
						return popV(out k);

					case owlCmd.SYSTEM_NO:
						v = GetSystem(Rb(), out k);
						pushV(v, k);
						break;

					case owlCmd.FUNCTION_NO:
						v = RunSub(mcolSub[mCode.ReadByte()], subNow, out k);
						pushV(v, k);
						break;

					case owlCmd.VAL_NO:
					case owlCmd.GEN_NO:
						s = cmd == owlCmd.GEN_NO ? genSub : subNow;
						n = mCode.ReadByte();
						switch (s.getValueType(n))
						{
							case owlSub.LType.vector:
								s.getVector(mBrain, n, (owlLifeDot)mCode.ReadByte(), out v, out k);
								break;
							case owlSub.LType.life:
								s.getLife(mALife, mBrain, n, (owlLifeDot)mCode.ReadByte(), out v, out k);
								break;
							default:
								s.getValue(mBrain, n, out f);
								v = Sc(f);
								k = Dkind.Sngle;
								break;
						}
						pushV(v, k);
						break;

					case owlCmd.VALSQ_NO:
					case owlCmd.GENSQ_NO:
						s = cmd == owlCmd.GENSQ_NO ? genSub : subNow;
						n = mCode.ReadByte();
						// The index comes from the stack, so its expression precedes VALSQ_NO in
						// the code.
						if (s.getValueSq(mBrain, n, (int)popV(out k).X, out f) != 0) mBrain.Exception = 4;
						pushS(f);
						break;

					case owlCmd.NUM_VAL:
						pushS(mCode.ReadSingle());
						break;

					case owlCmd.NEGA:
						v = popV(out k);
						pushV(-v, k);
						break;

					case owlCmd.NOTT:
						pushS(popV(out k).X == 0 ? 1 : 0);
						break;

					case owlCmd.POW:
					case owlCmd.MAL:
					case owlCmd.DIV:
					case owlCmd.PLUS:
					case owlCmd.MINUS:
					case owlCmd.MODD:
					case owlCmd.ANDF:
					case owlCmd.ORF:
						// 成分ごとの演算
						w = popV(out kw);
						v = popV(out k);
						// Scalars are broadcast by Sc, so (1, 2, 3) + 2 gives (3, 4, 5) as
						// Vector3.
						pushV(new Vector3(Calc(cmd, v.X, w.X), Calc(cmd, v.Y, w.Y), Calc(cmd, v.Z, w.Z)), (Dkind)Math.Max((int)k, (int)kw));
						break;

					case owlCmd.GREAT:
					case owlCmd.LOWER:
					case owlCmd.GREATTHAN:
					case owlCmd.LOWERTHAN:
					case owlCmd.EQUAL:
					case owlCmd.NOTEQUAL:
					case owlCmd.ANDD:
					case owlCmd.ORR:
						w = popV(out kw);
						v = popV(out k);
						pushS(Compare(cmd, v, w) ? 1 : 0);
						break;

					case owlCmd.SIN:
					case owlCmd.COS:
					case owlCmd.ASIN:
					case owlCmd.ACOS:
					case owlCmd.TAN:
					case owlCmd.ATAN:
					case owlCmd.SQRT:
					case owlCmd.INT:
					case owlCmd.CINTT:
					case owlCmd.ABSS:
						v = popV(out k);
						v = new Vector3(Calc(cmd, v.X, 0), Calc(cmd, v.Y, 0), Calc(cmd, v.Z, 0));
						// Out-of-domain input such as ASIN 2 gives NaN and error 1.
						if (float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z)) mBrain.Exception = 1;
						pushV(v, k);
						break;

					case owlCmd.ATAN2:
						f = popSingle(subNow);
						// The first expression is y and the second x, with the result in degrees:
						// y 1, x 1 gives 45.
						pushS((float)(Math.Atan2(f, popSingle(subNow)) * 180.0 / Math.PI));
						break;

					case owlCmd.LERPP:
						v = popValue(subNow, out k);
						w = popValue(subNow, out kw);
						pushV(v + (w - v) * popSingle(subNow), (Dkind)Math.Max((int)k, (int)kw));
						break;

					case owlCmd.TRI:
					case owlCmd.TRAP:
						// ファジーの三角形・台形メンバーシップ関数
						f = popSingle(subNow);
						// TRI reads a, b, c and becomes a trapezoid peaking at b. TRI 1, 2, 3 at f
						// 1.5 gives 0.5; TRAP 1, 2, 3, 4 at f 2.5 gives 1.
						float a = popSingle(subNow), b = popSingle(subNow), c = popSingle(subNow);
						float d = cmd == owlCmd.TRI ? c : popSingle(subNow);
						if (cmd == owlCmd.TRI) c = b;
						pushS(f <= a || f >= d ? 0 : f < b ? (f - a) / (b - a) : f <= c ? 1 : (d - f) / (d - c));
						break;

					case owlCmd.CROSS:
						v = popValue(subNow, out k);
						pushV(Vector3.Cross(v, popValue(subNow, out k)), Dkind.Vector3);
						break;

					case owlCmd.DOT:
						v = popValue(subNow, out k);
						pushS(Vector3.Dot(v, popValue(subNow, out k)));
						break;

					case owlCmd.LENGTH:
						pushS(popV(out k).Length());
						break;

					case owlCmd.NORMALIZE:
						pushV(Vector3.Normalize(popV(out k)), Dkind.Vector3);
						break;

					case owlCmd.VECTOR:
					case owlCmd.LIFE:
						f = popSingle(subNow);
						float y = popSingle(subNow);
						pushV(new Vector3(f, y, popSingle(subNow)), cmd == owlCmd.VECTOR ? Dkind.Vector3 : Dkind.Life);
						break;

					case owlCmd.SCALE:
						v = popValue(subNow, out k);
						pushV(Vector3.Scale(v, popSingle(subNow)), Dkind.Vector3);
						break;

					case owlCmd.ROTATIONAXIS:
						v = popValue(subNow, out k);
						w = popValue(subNow, out k);
						f = popSingle(subNow);
						pushV(Vector3.TransformNormal(v, Matrix.RotationAxis(w, (float)(f * Math.PI / 180))), Dkind.Vector3);
						break;

					case owlCmd.ISFRIEND:
						pushS(mLife.isFriend(popV(out k)) ? 1 : 0);
						break;
					case owlCmd.ISENEMY:
						pushS(mLife.isEnemy(popV(out k)) ? 1 : 0);
						break;
					case owlCmd.ISTARGET:
						pushS(mLife.isTarget(popV(out k)) ? 1 : 0);
						break;
					case owlCmd.ISFOOD:
						pushS(mLife.isFood(popV(out k)) ? 1 : 0);
						break;

					case owlCmd.PORTSEARCH:
						v = popValue(subNow, out k);
						pushV(mALife.PortSearch(v, popValue(subNow, out k)), Dkind.Life);
						break;

					default:
						mBrain.Exception = 3;
						break;
				}
			}
			throw new InvalidOperationException(ErrorText(mBrain.Exception));
		}

		private float popSingle(owlSub subNow)
		{
			Dkind k;
			return popValue(subNow, out k).X;
		}

		/// <summary>
		/// Convert.ToInt32 rounds half to even (2.5 → 2, 3.5 → 4) and throws on NaN or out-of-range
		/// values, which Execute turns into error 1.
		/// </summary>
		private int popInt(owlSub subNow)
		{
			return Convert.ToInt32(popSingle(subNow));
		}

		private void pushV(Vector3 v, Dkind k)
		{
			// Ring of CALSTACKMAX slots: a push from 29 wraps to 0 and a pop from 0 wraps to 29.
			// More than 30 pending values overwrite the oldest without error.
			mStackPt = (mStackPt + 1) % CALSTACKMAX;
			mVal[mStackPt] = v;
			mKind[mStackPt] = k;
		}

		private void pushS(float f)
		{
			pushV(Sc(f), Dkind.Sngle);
		}

		private Vector3 popV(out Dkind k)
		{
			Vector3 v = mVal[mStackPt];
			k = mKind[mStackPt];
			mStackPt = (mStackPt + CALSTACKMAX - 1) % CALSTACKMAX;
			return v;
		}

		/// <summary>
		/// Broadcasts a scalar to all three components, so componentwise operations and vector
		/// equality work with it.
		/// </summary>
		private static Vector3 Sc(float f)
		{
			return new Vector3(f, f, f);
		}

		/// <summary>成分一つの演算（関数は度単位）</summary>
		private static float Calc(owlCmd cmd, float a, float b)
		{
			switch (cmd)
			{
				case owlCmd.POW: return (float)Math.Pow(a, b);
				case owlCmd.MAL: return a * b;
				case owlCmd.DIV: return a / b;
				case owlCmd.PLUS: return a + b;
				case owlCmd.MINUS: return a - b;
				case owlCmd.MODD: return a % b;
				case owlCmd.ANDF: return Math.Min(a, b);
				case owlCmd.ORF: return Math.Max(a, b);
				case owlCmd.SIN: return (float)Math.Sin(a * Math.PI / 180.0);
				case owlCmd.COS: return (float)Math.Cos(a * Math.PI / 180.0);
				case owlCmd.ASIN: return (float)(Math.Asin(a) * 180.0 / Math.PI);
				case owlCmd.ACOS: return (float)(Math.Acos(a) * 180.0 / Math.PI);
				case owlCmd.TAN: return (float)Math.Tan(a * Math.PI / 180.0);
				case owlCmd.ATAN: return (float)(Math.Atan(a) * 180.0 / Math.PI);
				case owlCmd.SQRT: return (float)Math.Sqrt(a);
				case owlCmd.INT: return (float)Math.Floor(a);
				case owlCmd.CINTT: return Convert.ToInt32(a);
				default: return Math.Abs(a);
			}
		}

		private static bool Compare(owlCmd cmd, Vector3 v, Vector3 w)
		{
			switch (cmd)
			{
				case owlCmd.GREAT: return v.X > w.X;
				case owlCmd.LOWER: return v.X < w.X;
				case owlCmd.GREATTHAN: return v.X >= w.X;
				case owlCmd.LOWERTHAN: return v.X <= w.X;
				// Equality compares all three components; the order tests look at X only.
				case owlCmd.EQUAL: return v == w;
				case owlCmd.NOTEQUAL: return v != w;
				case owlCmd.ANDD: return (Convert.ToInt32(v.X) & Convert.ToInt32(w.X)) != 0;
				default: return (Convert.ToInt32(v.X) | Convert.ToInt32(w.X)) != 0;
			}
		}
		#endregion

		#region システム変数
		private Vector3 GetSystem(owlCmd cmd, out Dkind k)
		{
			clsCore Core = mALife.Core;
			k = Dkind.Sngle;
			switch (cmd)
			{
				case owlCmd.NOTHINGG: k = Dkind.Life; return new Vector3(-1, -1, -1);
				case owlCmd.RND: return Sc((float)mRnd.NextDouble());
				case owlCmd.SYSFUZZY: return Sc(mBrain.Fuzzy);
				case owlCmd.SYSSTATE: return Sc(mBrain.State);
				case owlCmd.STEPTIME: return Sc(mStepTime);
				case owlCmd.LIFECOUNT: return Sc(mLife.lifPrms.LifeCount);
				case owlCmd.PARTSCOUNT: return Sc(mLife.PartsCount);
				case owlCmd.SEPARATORCOUNT: return Sc(mLife is clsLady ? ((clsLady)mLife).SeparatorRemain : 0);
				case owlCmd.MODELVARIABLE: k = Dkind.Vector3; return mModelVariable;
				case owlCmd.PLANETVARIABLE: k = Dkind.Vector3; return Core.PlanetVariable;
				case owlCmd.DATETIME: return Sc(Core.BiologyTime);
				case owlCmd.TIMESPEED: return Sc(Core.BiologyTimeScale);
				case owlCmd.CAMERAPOSITION: k = Dkind.Vector3; return Core.Camera.WalkThroughCameraPosition;
				case owlCmd.CAMERALOOKAT: k = Dkind.Vector3; return Core.CameraLookAt;
				case owlCmd.CAMERAYPR: k = Dkind.Vector3; return new Vector3(Core.WalkThroughYaw, Core.WalkThroughPitch, Core.WalkThroughRoll);
				case owlCmd.CAMERASIZE: return Sc(Core.Camera.WalkThroughCameraSize);
				case owlCmd.CAMERACHASE: return Sc(Core.WalkThroughChase ? 1 : 0);
			}
			// Everything from here on is a life ID.
			k = Dkind.Life;
			switch (cmd)
			{
				case owlCmd.GETRELATIVE: return mLife.lifRelative.Value;
				case owlCmd.GETFRIEND: return mLife.lifFriend.Value;
				case owlCmd.GETENEMY: return mLife.lifEnemy.Value;
				case owlCmd.GETTARGET: return mLife.lifTarget.Value;
				case owlCmd.GETFOOD: return mLife.lifFood.Value;
				case owlCmd.BIGGEST: return mLife.lifBiggest.Value;
				case owlCmd.SMALLEST: return mLife.lifSmallest.Value;
				case owlCmd.NEAREST: return mLife.lifNearest.Value;
				case owlCmd.CAMERATARGET: return Core.CameraTarget;
				// メッセージの外では受け手は自分
				case owlCmd.SENDER: return mMsg == null ? new Vector3(-1, -1, -1) : new Vector3(mMsg.SenderModelID, mMsg.SenderLifeID, mMsg.SenderPartsID);
				case owlCmd.RECEIVER: return mMsg == null ? new Vector3(mLife.lifPrms.ID, mLife.ID, -1) : new Vector3(mMsg.ReceiverModelID, mMsg.ReceiverLifeID, mMsg.ReceiverPartsID);
			}
			mBrain.Exception = 3;
			return new Vector3(0, 0, 0);
		}

		private void SetSystem(owlCmd cmd, Vector3 v)
		{
			clsCore Core = mALife.Core;
			switch (cmd)
			{
				case owlCmd.MODELVARIABLE: mModelVariable = v; break;
				case owlCmd.PLANETVARIABLE: Core.PlanetVariable = v; break;
				case owlCmd.TIMESPEED: Core.BiologyTimeScale = v.X; break;
				case owlCmd.CAMERALOOKAT: Core.CameraLookAt = v; break;
				case owlCmd.CAMERAYPR:
					Core.WalkThroughYaw = v.X;
					Core.WalkThroughPitch = v.Y;
					Core.WalkThroughRoll = v.Z;
					break;
				case owlCmd.CAMERASIZE: Core.Camera.WalkThroughCameraSize = v.X; break;
				case owlCmd.CAMERATARGET: Core.CameraTarget = v; break;
				case owlCmd.CAMERACHASE: Core.WalkThroughChase = v.X != 0; break;
				// Only the cases above are writable; any other gives error 5.
				default: mBrain.Exception = 5; break;
			}
		}
		#endregion

		#region 生物
		private clsLife GetLifeID(Vector3 ID)
		{
			// Model -1 marks no life, as NOTHINGG returns.
			return ID.X == -1.0f ? null : mALife.GetLife((int)ID.X, (int)ID.Y);
		}

		/// <summary>生物IDの無くなった部分を -1 にする</summary>
		public static Vector3 LifeValueCheck(clsALife ALife, Vector3 Value)
		{
			int intModel = (int)Value.X, intLife = (int)Value.Y, intParts = (int)Value.Z;
			ALife.CheckLifeID(ref intModel, ref intLife, ref intParts);
			return new Vector3(intModel, intLife, intParts);
		}

		/// <summary>生物のドット指定読み出し（owlSub.setLife の逆）</summary>
		public static void GetLifeDot(brainData Brain, clsALife ALife, owlLifeDot dot, ref Vector3 Value, ref Dkind datKind)
		{
			Vector3 v = Value;
			datKind = Dkind.Life;
			// The low 6 bits select a property and the top 2 bits a component. With no property
			// bits the ID itself is used, so DotX alone yields the model ID.
			if (((int)dot & 0x3f) != 0)
			{
				clsLife Life = Value.X == -1.0f ? null : ALife.GetLife((int)Value.X, (int)Value.Y);
				if (Life == null)
				{
					Brain.Exception = 7;
					return;
				}
				datKind = Dkind.Vector3;
				switch ((owlLifeDot)((int)dot & 0x3f))
				{
					case owlLifeDot.ARG: v = Life.Arg; break;
					case owlLifeDot.Length: v = Sc(Life.FullLength); datKind = Dkind.Sngle; break;
					case owlLifeDot.Flock: v = new Vector3(Life.boolFlock ? 1 : 0, Life.FlockID, 0); break;
					case owlLifeDot.Chain: v = new Vector3(Life.lifPrms.egyFoodChain, Life.lifPrms.egyEatChain, 0); break;
					case owlLifeDot.Flag: v = new Vector3(Life.boolAcrobat ? 1 : 0, Life.boolAnimated ? 1 : 0, Life.boolSleep ? 1 : 0); break;
					case owlLifeDot.TerritoryCenter: v = Life.TerritoryCenter; break;
					case owlLifeDot.CharmLife: v = Life.CharmLife; datKind = Dkind.Life; break;
					case owlLifeDot.RangeSize: v = new Vector3(Life.TerritorySize, Life.CharmSize, 0); break;
					case owlLifeDot.TargetLife: v = Life.TargetLife; datKind = Dkind.Life; break;
					case owlLifeDot.DestinationKind: v = Sc((float)Life.DestinationKind); datKind = Dkind.Sngle; break;
					case owlLifeDot.SpeedControl: v = new Vector3(Life.SpeedGear, Life.SwayBias, 0); break;
					case owlLifeDot.WhereGoing: v = new Vector3((float)Life.EcosphereWhere, (float)Life.EcosphereGoing, 0); break;
					case owlLifeDot.Stay: v = Sc((float)Life.EcosphereStay); datKind = Dkind.Sngle; break;
					case owlLifeDot.Sundial: v = Sc(Life.Sundial); datKind = Dkind.Sngle; break;
					case owlLifeDot.Arrival: v = Sc(Life.boolArrival ? 1 : 0); datKind = Dkind.Sngle; break;
					case owlLifeDot.Position: v = Life.GetPosition((int)Value.Z); break;
					case owlLifeDot.Center: v = Life.Center; break;
					case owlLifeDot.Mouth: v = Life.MouthPosition; break;
					case owlLifeDot.Forward: v = Life.Forward; break;
					case owlLifeDot.Rightward: v = Life.Rightward; break;
					case owlLifeDot.Upward: v = Life.Upward; break;
					case owlLifeDot.West: v = Life.West; break;
					case owlLifeDot.North: v = Life.North; break;
					case owlLifeDot.Up: v = Life.Up; break;
					case owlLifeDot.Sun: v = Life.Sun; break;
					case owlLifeDot.Destination: v = Life.Destination; break;
					case owlLifeDot.Speed: v = Life.Speed; break;
					// Stored in radians, handed to scripts in degrees.
					case owlLifeDot.Rotate: v = Life.Rotate * (float)(180 / Math.PI); break;
					case owlLifeDot.RotateSpeed: v = Life.AccelAngle * (float)(180 / Math.PI); break;
					case owlLifeDot.HeightDepth: v = new Vector3(Life.AboveGroundLevel, Life.AboveBottomLevel, Life.BelowSeaLevel); break;
					case owlLifeDot.Height: v = new Vector3(Life.GroundHeight, Life.WaterHeight, Life.Cell.Dig); break;
					case owlLifeDot.RockFlower: v = new Vector3(Life.Cell.Rock, Life.Cell.intFlower, 0); break;
					case owlLifeDot.Normal: v = Life.GroundNormal; break;
					case owlLifeDot.Stream: v = Life.StreamSpeed + Life.AddStreamSpeed; break;
					case owlLifeDot.Weather: v = new Vector3(Life.Cell.Temperature, Life.Cell.Rain, Life.Cell.Snow); break;
					case owlLifeDot.SurfaceColor: v = new Vector3(Life.Cell.colSurface.Red, Life.Cell.colSurface.Green, Life.Cell.colSurface.Blue); break;
					case owlLifeDot.StoneColor: v = Life.Cell.vecStoneColor; break;
					case owlLifeDot.Stuff: v = Life.Cell.vecStuff; break;
					case owlLifeDot.Topping: v = Life.Cell.vecTopping; break;
					case owlLifeDot.Separate: v = Life.vecSeparate; break;
					case owlLifeDot.Align: v = Life.vecAlign; break;
					case owlLifeDot.Cohesion: v = Life.vecCohesion; break;
					case owlLifeDot.Avoid: v = Life.vecAvoid; break;
					case owlLifeDot.Unity: v = Life.vecUnity; break;
					case owlLifeDot.Escape: v = Life.vecEscape; break;
					case owlLifeDot.Territory: v = Life.vecTerritory; break;
					case owlLifeDot.Charm: v = Life.vecCharm; break;
					case owlLifeDot.Habitat: v = Life.vecHabitat; break;
					case owlLifeDot.Altitude: v = Life.vecAltitude; break;
					case owlLifeDot.ClimbSteep: v = Life.vecClimbSteep; break;
					case owlLifeDot.ClimbFlat: v = Life.vecClimbFlat; break;
					case owlLifeDot.Slope: v = Life.vecSlope; break;
					case owlLifeDot.Result: v = Life.vecResult; break;
					default:
						// 99 has no text of its own in ErrorText and shows the default message.
						Brain.Exception = 99;
						return;
				}
			}
			// 成分指定はスカラー
			switch ((owlLifeDot)((int)dot & 0xc0))
			{
				case owlLifeDot.DotX: Value = Sc(v.X); datKind = Dkind.Sngle; break;
				case owlLifeDot.DotY: Value = Sc(v.Y); datKind = Dkind.Sngle; break;
				case owlLifeDot.DotZ: Value = Sc(v.Z); datKind = Dkind.Sngle; break;
				default: Value = v; break;
			}
		}
		#endregion
	}
}
