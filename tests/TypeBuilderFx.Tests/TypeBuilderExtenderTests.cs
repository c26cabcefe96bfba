/*
 * Tests of TypeBuilderExtender, which implements interface members on a TypeBuilder and returns
 * ILGeneratorExtender objects for writing their bodies. The first test emits a complete ICounter
 * class, creates it and calls it. The second test checks that members of classes and null members
 * are refused with the parameter's name.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using TypeBuilderFx.Core;
using Xunit;

namespace TypeBuilderFx.Tests {
    public interface ICounter {
        int Count { get; set; }
        long Twice();
        event EventHandler Changed;
    }

    public class TypeBuilderExtenderTests {

        /// <summary>
        /// Each call defines a new dynamic assembly and a type name with a fresh GUID, so the two
        /// tests never share or clash over a type.
        /// </summary>
        private static TypeBuilderExtender CreateTypeBuilder() {
            var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("TypeBuilderExtenderTests"), AssemblyBuilderAccess.Run);
            var typeBuilder = assemblyBuilder.DefineDynamicModule("TypeBuilderExtenderTests")
                .DefineType("Counter" + Guid.NewGuid().ToString("N"), TypeAttributes.Public, typeof(object), new[] { typeof(ICounter) });
            return new TypeBuilderExtender(typeBuilder);
        }

        [Fact]
        public void ImplementsMembersPrivately() {
            var typeBuilder = CreateTypeBuilder();
            // Defining the field registers "_count" by name, so StackField and StoreStackInField
            // can find it later.
            typeBuilder.DefinePrivateField("_count", typeof(int), false, false);
            ILGeneratorExtender ilGeneratorGet, ilGeneratorSet, ilGeneratorAdd, ilGeneratorRemove;
            typeBuilder.ImplementProperty(typeof(ICounter).GetProperty("Count"), true, out ilGeneratorGet, out ilGeneratorSet);
            ilGeneratorGet.StackField("_count").ReturnStack();
            // The setter stacks this (argument 0), then the value (argument 1), and stores the
            // value into the field.
            ilGeneratorSet.StackMethodParameter(0).StackMethodParameter(1).StoreStackInField("_count").ReturnStack();
            typeBuilder.ImplementInterfaceMethod(typeof(ICounter).GetMethod("Twice"), true)
                .StackField("_count").StackValue(2).CallMethod(typeof(Math).GetMethod("BigMul", new[] { typeof(int), typeof(int) })).ReturnStack();
            typeBuilder.ImplementEvent(typeof(ICounter).GetEvent("Changed"), true, out ilGeneratorAdd, out ilGeneratorRemove);
            // The event accessors only return, but every interface member still needs a body for
            // CreateType to complete the type.
            ilGeneratorAdd.ReturnStack();
            ilGeneratorRemove.ReturnStack();

            var type = typeBuilder.TypeBuilder.CreateType();
            var counter = (ICounter)Activator.CreateInstance(type);
            counter.Count = 21;

            Assert.Equal(21, counter.Count);
            Assert.Equal(42L, counter.Twice());
            // GetMethod and GetProperty look up public members by default, so null shows that
            // Twice and Count were implemented privately.
            Assert.Null(type.GetMethod("Twice"));
            Assert.Null(type.GetProperty("Count"));
        }

        [Fact]
        public void RefusesMembersOfClassesAndNullMembers() {
            var typeBuilder = CreateTypeBuilder();
            ILGeneratorExtender first, second;

            // ToString, Length and ProcessExit belong to classes rather than interfaces, so each
            // call throws ArgumentException naming its parameter.
            Assert.Throws<ArgumentException>("methodInfo", () => typeBuilder.ImplementInterfaceMethod(typeof(object).GetMethod("ToString"), false));
            Assert.Throws<ArgumentException>("propertyInfo", () => typeBuilder.ImplementProperty(typeof(string).GetProperty("Length"), false, out first, out second));
            Assert.Throws<ArgumentException>("eventInfo", () => typeBuilder.ImplementEvent(typeof(AppDomain).GetEvent("ProcessExit"), false, out first, out second));
            Assert.Throws<ArgumentNullException>("methodInfo", () => typeBuilder.ImplementInterfaceMethod(null, false));
            Assert.Throws<ArgumentNullException>("propertyInfo", () => typeBuilder.ImplementProperty(null, false, out first, out second));
            Assert.Throws<ArgumentNullException>("eventInfo", () => typeBuilder.ImplementEvent(null, false, out first, out second));
        }
    }
}
