// Stand-in for Harmony 1.x's Harmony.CodeInstruction and Harmony.ILCopying.ExceptionBlock /
// ExceptionBlockType: plain, for running part 047 outside the game. They carry what Lib.Harmony's
// HarmonyLib.CodeInstruction carries; HarmonyInstance converts between the two around a transpiler.
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Harmony.ILCopying;

namespace Harmony.ILCopying
{
    public enum ExceptionBlockType { BeginExceptionBlock, BeginCatchBlock, BeginExceptFilterBlock, BeginFaultBlock, BeginFinallyBlock, EndExceptionBlock }

    public class ExceptionBlock
    {
        public ExceptionBlockType blockType;
        public Type catchType;

        public ExceptionBlock(ExceptionBlockType blockType, Type catchType) { this.blockType = blockType; this.catchType = catchType; }
    }
}

namespace Harmony
{
    public class CodeInstruction
    {
        public OpCode opcode;
        public object operand;
        public List<Label> labels = new List<Label>();
        public List<ExceptionBlock> blocks = new List<ExceptionBlock>();

        public CodeInstruction(OpCode opcode, object operand = null) { this.opcode = opcode; this.operand = operand; }

        /// <summary>Copies the opcode, the operand and both lists (labels and blocks).</summary>
        public CodeInstruction(CodeInstruction instruction)
        {
            opcode = instruction.opcode; operand = instruction.operand;
            labels = new List<Label>(instruction.labels); blocks = new List<ExceptionBlock>(instruction.blocks);
        }
    }
}
