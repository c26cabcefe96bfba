/*
 * Tests of PropertyHolderEmitter, whose factories build objects that store the property values of
 * an interface. Each test gets a factory from GetFactory, builds instances and checks them through
 * the interface. The tests cover separate storage per instance, change events raised around the
 * store, deriving from a base class and passing on its constructor argument, leaving base-class
 * interfaces to the base class, caching one factory per options, and refusing null options or
 * interface methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TypeBuilderFx.Core;
using TypeBuilderFx.Core.Emitters;
using Xunit;

namespace TypeBuilderFx.Tests {
    public interface IPerson {
        string Name { get; set; }
        int Age { get; set; }
    }

    /// <summary>
    /// Because this interface includes INotifyPropertyChanging and INotifyPropertyChanged, the
    /// emitted setters raise those events, as the notification test checks.
    /// </summary>
    public interface INotifyingPerson : IPerson, INotifyPropertyChanging, INotifyPropertyChanged {
    }

    public interface INamed {
        string Name { get; set; }
    }

    /// <summary>
    /// IAged extends INamed, so its Name is the property that PersonBase already implements when
    /// IsUsingBaseClassInterfaces is set.
    /// </summary>
    public interface IAged : INamed {
        int Age { get; set; }
    }

    public interface IGreeter {
        string Greet();
    }

    public class PersonBase : INamed {
        /// <summary>
        /// The parameterless constructor sets Name to "base", so the tests can tell which base
        /// constructor the emitted class ran.
        /// </summary>
        public PersonBase() : this("base") {
        }

        public PersonBase(string name) {
            this.Name = name;
        }

        public string Name { get; set; }
    }

    public class PropertyHolderEmitterTests {

        [Fact]
        public void BuildsNewObjectsHoldingTheirOwnValues() {
            var factory = PropertyHolderEmitter.GetFactory<IPerson>();
            var first = factory.Build();
            var second = factory.Build();
            first.Name = "Ann";
            first.Age = 30;
            second.Name = "Bob";

            Assert.NotSame(first, second);
            Assert.Equal("Ann", first.Name);
            Assert.Equal(30, first.Age);
            Assert.Equal("Bob", second.Name);
            // Age of the second object was never set, so it keeps the default 0; the value set on
            // the first object doesn't leak into it.
            Assert.Equal(0, second.Age);
        }

        [Fact]
        public void RaisesChangingBeforeAndChangedAfterTheValueIsStored() {
            var person = PropertyHolderEmitter.GetFactory<INotifyingPerson>().Build();
            person.Name = "old";
            var eventList = new List<string>();
            // The handlers read the sender's Name, so the list shows the event order: "changing
            // Name old" comes before the store and "changed Name new" after it.
            PropertyChangingEventHandler changing = (sender, e) => eventList.Add("changing " + e.PropertyName + " " + ((IPerson)sender).Name);
            PropertyChangedEventHandler changed = (sender, e) => eventList.Add("changed " + e.PropertyName + " " + ((IPerson)sender).Name);
            person.PropertyChanging += changing;
            person.PropertyChanged += changed;

            person.Name = "new";
            // Once the handlers are removed, setting Age adds nothing to the list, so it holds
            // only the two Name entries.
            person.PropertyChanging -= changing;
            person.PropertyChanged -= changed;
            person.Age = 5;

            Assert.Equal(new[] { "changing Name old", "changed Name new" }, eventList);
            Assert.Equal(5, person.Age);
        }

        [Fact]
        public void DerivesFromTheBaseClassAndHandsOnItsConstructorArgument() {
            var derived = PropertyHolderEmitter.GetFactory<IAged, PersonBase>().Build();
            var withArgument = PropertyHolderEmitter.GetFactory<IAged, PersonBase, string>().Build("given");

            Assert.IsAssignableFrom<PersonBase>(derived);
            // The base class Name holds the constructor argument, while the interface Name stays
            // null: without IsUsingBaseClassInterfaces, the emitted class keeps its own Name for
            // IAged.
            Assert.Equal("given", ((PersonBase)withArgument).Name);
            Assert.Null(withArgument.Name);
        }

        [Fact]
        public void LeavesTheBaseClassInterfacesToTheBaseClassWhenAsked() {
            var options = new PropertyHolderOptions {
                ExposedInterfaceType = typeof(IAged),
                BaseType = typeof(PersonBase),
                IsUsingBaseClassInterfaces = true
            };
            // The non-generic GetFactory returns an object that the test casts to IFactory<IAged>.
            var aged = ((IFactory<IAged>)PropertyHolderEmitter.GetFactory(options)).Build();
            aged.Name = "set";

            // With the option set, INamed.Name is PersonBase.Name, so the value set through the
            // interface is the one the base class holds.
            Assert.Equal("set", ((PersonBase)aged).Name);
        }

        [Fact]
        public void CachesOneFactoryPerOptions() {
            Assert.Same(PropertyHolderEmitter.GetFactory<IPerson>(), PropertyHolderEmitter.GetFactory<IPerson>());
            // A different base type gives different options, so the cache hands back a different
            // factory.
            Assert.NotSame(PropertyHolderEmitter.GetFactory<IPerson>(), PropertyHolderEmitter.GetFactory<IPerson, PersonBase>());
        }

        [Fact]
        public void RefusesMissingOptionsAndInterfaceMethods() {
            Assert.Throws<ArgumentNullException>("options", () => PropertyHolderEmitter.GetFactory(null));
            // IGreeter declares a method rather than a property, so the emitter throws
            // NotSupportedException with the method's name in the message.
            var exception = Assert.Throws<NotSupportedException>(() => PropertyHolderEmitter.GetFactory<IGreeter>());
            Assert.Contains("Greet", exception.Message);
        }
    }
}
