/*
 * Builds the built-in deck of study flashcards for four subjects in memory. Each subject has a
 * private method that returns a new list of cards made through the Card helper, which stamps the
 * subject string on each card and marks it as a default card. GetDefaultFlashcards joins all four
 * lists in a fixed order. GetDefaultFlashcardsForSubject maps one of the four public subject
 * constants to its list and returns an empty array for any other string. Nothing is cached or
 * shared between calls, so every call constructs new Flashcard objects whose Id keeps its default
 * value of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AFOQTTBASPrep.Models
{
    /// <summary>
    /// Holds no state: every member is either a compile-time constant or a method that rebuilds its
    /// cards from literals, so the methods may be called in any order and any number of times with
    /// the same content each time.
    /// </summary>
    public static class DefaultFlashcardData
    {
        /// <summary>
        /// The four constants serve two roles: they are written into the Subject of every default
        /// card, and they are the keys that GetDefaultFlashcardsForSubject switches on. That
        /// comparison is exact and case-sensitive, so a caller must pass the same text. Changing a
        /// value changes both roles together, but code that compares Subject against the old text
        /// would stop matching.
        /// </summary>
        public const string MathSkillsSubject = "MathSkills";
        public const string ReadingComprehensionSubject = "ReadingComprehension";
        public const string PhysicalScienceSubject = "PhysicalScience";
        public const string AviationSubject = "Aviation";

        /// <summary>
        /// Returns the full default deck of 111 cards: 27 math, 8 reading, 46 physical science and
        /// 30 aviation. The list is new on each call, so two calls give equal content in distinct
        /// Flashcard instances, and changing a card from one call does not affect another call's
        /// result.
        /// </summary>
        public static IReadOnlyList<Flashcard> GetDefaultFlashcards()
        {
            // One list collects the subject lists; AddRange copies their elements into it, and the
            // four temporary lists are not kept after this method returns.
            var flashcards = new List<Flashcard>();
            // The call order fixes each card's position in the result: math at indexes 0 to 26,
            // reading at 27 to 34, physical science at 35 to 80 and aviation at 81 to 110.
            // Reordering these calls moves those ranges, which matters to any code that relies on
            // index position rather than on Subject.
            flashcards.AddRange(GetMathFlashcards());
            flashcards.AddRange(GetReadingFlashcards());
            flashcards.AddRange(GetPhysicalScienceFlashcards());
            flashcards.AddRange(GetAviationFlashcards());
            // The List is returned through its read-only interface. Its content is the same as the
            // four subject methods' results placed one after another.
            return flashcards;
        }

        /// <summary>
        /// Returns one subject's default cards. For example, passing ReadingComprehensionSubject
        /// returns a new list of 8 cards, each with Subject set to that same constant and IsDefault
        /// set to true.
        /// </summary>
        public static IReadOnlyList<Flashcard> GetDefaultFlashcardsForSubject(string subject)
        {
            // The switch expression compares the argument with each constant in turn. An unknown,
            // differently cased or null string falls to the discard arm and yields the shared
            // empty array. Callers therefore never receive null and can iterate the result without
            // a check; an unrecognized subject looks the same as a subject with no cards.
            return subject switch
            {
                MathSkillsSubject => GetMathFlashcards(),
                ReadingComprehensionSubject => GetReadingFlashcards(),
                PhysicalScienceSubject => GetPhysicalScienceFlashcards(),
                AviationSubject => GetAviationFlashcards(),
                _ => Array.Empty<Flashcard>()
            };
        }

        /// <summary>
        /// Returns the 27 math cards. Each entry passes MathSkillsSubject so the card lands in that
        /// subject's group. The first argument is the prompt shown on the front and the second the
        /// answer on the back.
        /// </summary>
        private static List<Flashcard> GetMathFlashcards()
        {
            // A collection initializer builds a fresh list on each call. Adding, removing or
            // editing a card here changes both the full deck and the math result of
            // GetDefaultFlashcardsForSubject, and it shifts the index ranges of every later
            // subject in GetDefaultFlashcards by the change in count.
            return new List<Flashcard>
            {
                Card("Decimal Places", ".0 Tenths .00 Hundredths .000 Thousandths", MathSkillsSubject),
                Card("Perfect Square Definition", "A number that has an integer for its square root.", MathSkillsSubject),
                Card("What is an integer?", "An integer is a whole number. An integer cannot be a fraction or a decimal. It may be negative or positive. (-1, 0, 1, 2, 3)", MathSkillsSubject),
                Card("What is a prime number?", "A whole number greater than 1 that is not divisible by any numbers besides 1 and itself. (2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 37)", MathSkillsSubject),
                Card("What is an absolute number?", "These numbers represent a value from zero. When asked what the absolute value of a negative is, remove the negative sign to solve.", MathSkillsSubject),
                Card("What is an irrational number?", "An irrational number does not conform to that standard and continues indefinitely. For example, pi is an irrational number.", MathSkillsSubject),
                Card("What does the product of two numbers equate to?", "Multiplying two numbers.", MathSkillsSubject),
                Card("Any non-zero number to the first power equals what?", "The base number", MathSkillsSubject),
                Card("Zero to any nonzero power results in...", "Zero", MathSkillsSubject),
                Card("Zero to the power of zero is...", "Undefined", MathSkillsSubject),
                Card("What acronym can you use to remember the mathematical order of operations?", "Parenthesis, Exponents, Multiplication, Division, Addition, and Subtraction (PEMDAS)", MathSkillsSubject),
                Card("Greatest Common Factor (GCF)", "The GCF refers to the largest number that is a factor of two or more numbers.", MathSkillsSubject),
                Card("Least Common Multiple (LCM)", "The LCM refers to the lowest number that is a multiple of two or more given quantities.", MathSkillsSubject),
                Card("How do you find the mean of a dataset?", "Sum the entire dataset, then divide the sum by the count of the numbers in the dataset.", MathSkillsSubject),
                Card("What are supplementary angles?", "When the sum of the two angles is 180 degrees", MathSkillsSubject),
                Card("What is an Obtuse Angle?", "An angle that measures greater than 90 degrees but less than 180 degrees.", MathSkillsSubject),
                Card("What is a Right Angle?", "An angle that measures 90 degrees", MathSkillsSubject),
                Card("What is an acute angle?", "An angle that measures less than 90 degrees.", MathSkillsSubject),
                Card("What is an Acute Triangle?", "An acute triangle contains three angles that are each less than 90 degrees.", MathSkillsSubject),
                Card("What is a Right Triangle?", "A right triangle has one angle that measures 90 degrees and two acute angles.", MathSkillsSubject),
                Card("What is an Obtuse Triangle?", "An obtuse triangle has one angle that measures greater than 90 degrees and two acute angles.", MathSkillsSubject),
                Card("What is an Equilateral Triangle?", "A triangle with three equal sides.", MathSkillsSubject),
                Card("What is an Isosceles Triangle?", "An isosceles triangle has two equal sides.", MathSkillsSubject),
                Card("What is a Scalene Triangle?", "A triangle with no equal sides.", MathSkillsSubject),
                Card("What is the radius of a circle?", "The distance from the center of the circle.", MathSkillsSubject),
                Card("What is the diameter of a circle?", "The diameter is the length of the line through the center that touches two points on the edge.", MathSkillsSubject),
                Card("What is the circumference of a circle?", "The circumference is the perimeter distance. Circumference = pi x Diameter", MathSkillsSubject),
            };
        }

        /// <summary>
        /// Returns the 8 reading comprehension cards, all tagged with ReadingComprehensionSubject.
        /// Adding one card here grows the reading range in the full deck to 27 through 35 and moves
        /// the physical science and aviation ranges up by one each.
        /// </summary>
        private static List<Flashcard> GetReadingFlashcards()
        {
            // As with the other subject builders, the list is new per call, so callers may add to
            // or remove from it without changing what the next call returns.
            return new List<Flashcard>
            {
                Card("What is a verb?", "A word that describes what a person or thing does or what happens.", ReadingComprehensionSubject),
                Card("What is a noun?", "A person, place, or thing.", ReadingComprehensionSubject),
                Card("What is an adjective?", "A word that describes a noun.", ReadingComprehensionSubject),
                Card("What is an adverb?", "A word that provides more information about a verb, adjective, or another adverb.", ReadingComprehensionSubject),
                Card("What is a preposition?", "A word that describes the position of something, the time it happened, or the way it is done.", ReadingComprehensionSubject),
                Card("What is a conjunction?", "A word that connects phrases, clauses, or sentences.", ReadingComprehensionSubject),
                Card("What is a determiner?", "A word that introduces a noun.", ReadingComprehensionSubject),
                Card("What is a pronoun?", "Pronouns are words that are used in place of a noun that is a specific person or thing that has already been mentioned.", ReadingComprehensionSubject),
            };
        }

        /// <summary>
        /// Returns the 46 physical science cards tagged with PhysicalScienceSubject. Some fronts
        /// are questions and some are bare terms, such as an abbreviation; the code treats both the
        /// same, because Card stores the text exactly as given.
        /// </summary>
        private static List<Flashcard> GetPhysicalScienceFlashcards()
        {
            // The literal order here is the order these cards keep inside the physical science
            // block of the full deck, starting at index 35.
            return new List<Flashcard>
            {
                Card("Atomic Number", "The number of protons in the nucleus of an atom; determines the chemical properties of an element and its place in the periodic table.", PhysicalScienceSubject),
                Card("Covalent Bond", "A chemical bond formed by the sharing of one or more electrons between two atoms.", PhysicalScienceSubject),
                Card("Mole (Chemistry)", "The amount of a substance that contains as many entities (for example, atoms or molecules) as there are in 12 grams of pure carbon-12. It is approximately 6.022 x 10^23 entities, known as Avogadro's number.", PhysicalScienceSubject),
                Card("Acid", "A substance that donates hydrogen ions (H+) when dissolved in water. Has a pH less than 7.", PhysicalScienceSubject),
                Card("Base (or Alkali)", "A substance that accepts hydrogen ions (H+) when dissolved in water. Has a pH greater than 7.", PhysicalScienceSubject),
                Card("Balanced Chemical Equation", "A chemical equation where the number of each type of atom on the reactant side is equal to the number on the product side, and the total charge on the reactants is equal to the total charge on the products.", PhysicalScienceSubject),
                Card("Isotopes", "Atoms of the same element that have the same number of protons but different numbers of neutrons.", PhysicalScienceSubject),
                Card("Oxidation", "The loss of electrons during a chemical reaction. Often associated with the addition of oxygen or the removal of hydrogen.", PhysicalScienceSubject),
                Card("Reduction", "The gain of electrons during a chemical reaction. Often associated with the removal of oxygen or the addition of hydrogen.", PhysicalScienceSubject),
                Card("Endothermic Reaction", "A chemical reaction that absorbs heat from its surroundings. The products have more energy than the reactants.", PhysicalScienceSubject),
                Card("Exothermic Reaction", "A chemical reaction that releases heat to its surroundings. The products have less energy than the reactants.", PhysicalScienceSubject),
                Card("Electron Configuration", "The distribution of electrons of an atom or molecule in atomic or molecular orbitals.", PhysicalScienceSubject),
                Card("Ionic Bond", "A type of chemical bond that results from the attraction between oppositely charged ions.", PhysicalScienceSubject),
                Card("Valence Electrons", "Electrons located in the outermost shell of an atom that are involved in chemical reactions.", PhysicalScienceSubject),
                Card("Periodic Table", "A tabular arrangement of chemical elements, organized based on their atomic number, electron configuration, and recurring chemical properties.", PhysicalScienceSubject),
                Card("Catalyst", "A substance that speeds up a chemical reaction without being consumed in the process.", PhysicalScienceSubject),
                Card("Law of Conservation of Mass", "Matter cannot be created or destroyed in an isolated system.", PhysicalScienceSubject),
                Card("Solute", "The substance that is dissolved in a solution.", PhysicalScienceSubject),
                Card("Solvent", "The substance in which a solute is dissolved to form a solution.", PhysicalScienceSubject),
                Card("pH Scale", "A logarithmic scale used to specify the acidity or basicity of an aqueous solution. Ranges from 0 (very acidic) to 14 (very basic), with 7 being neutral.", PhysicalScienceSubject),
                Card("What is the formula to determine weight?", "Mass x acceleration due to gravity.", PhysicalScienceSubject),
                Card("AC", "Alternating Current - Current flips back and forth rapidly between directions", PhysicalScienceSubject),
                Card("DC", "Direct Current - One directional flow", PhysicalScienceSubject),
                Card("Balanced Forces Concept", "An object is in equilibrium when the sum of all forces acting on the object is zero. When the forces on an object sum to zero, the object does not accelerate.", PhysicalScienceSubject),
                Card("Bernoulli's Principle", "The most common application of Bernoulli's principle is that pressure and speed are inversely related, assuming constant altitude.", PhysicalScienceSubject),
                Card("Elastic Collisions Description", "If the total energy in the system is conserved. Elastic collisions are collisions in which objects bounce perfectly.", PhysicalScienceSubject),
                Card("Inelastic Collisions Description", "If some of the kinetic energy is transformed into heat or another form of energy, the collision is inelastic. Inelastic collisions are collisions in which the objects do not bounce perfectly or even stick to each other.", PhysicalScienceSubject),
                Card("What is electrical current?", "The rate at which the charge flows through a conductive material. Current can be thought of as the number of electrons passing a point in a length of time, measured in amps.", PhysicalScienceSubject),
                Card("What is the formula to determine density?", "Density = mass / volume", PhysicalScienceSubject),
                Card("Electrical Charge Characteristics", "Opposites attract and like charges repel.", PhysicalScienceSubject),
                Card("Electrical Power concept", "Electrical power is electrical energy output over time.", PhysicalScienceSubject),
                Card("Friction Concept", "Friction is a resistance to motion between contacting surfaces.", PhysicalScienceSubject),
                Card("Gravity Concept", "Gravity is pulling force between objects, meaning that the forces on the objects point toward the opposite object. Pairs are equal in magnitude and in opposite direction.", PhysicalScienceSubject),
                Card("What is Conduction?", "Conduction is the transfer of heat by physical contact.", PhysicalScienceSubject),
                Card("What is Convection", "Convection is the transfer of heat by the movement of fluids.", PhysicalScienceSubject),
                Card("What is Radiation in the context of heat transfer?", "Radiation is the transfer of heat by electromagnetic waves.", PhysicalScienceSubject),
                Card("Kinetic Energy Concept", "The kinetic energy of an object is the amount of energy it possesses by reason of being in motion. Kinetic energy cannot be negative. Changes in kinetic energy occur when a force does work on an object and the object's motion changes.", PhysicalScienceSubject),
                Card("Linear Momentum Concept", "Concept: How much a body will resist stopping", PhysicalScienceSubject),
                Card("What are the three major components of a Lever?", "Fulcrum, effort, and resistance", PhysicalScienceSubject),
                Card("Mechanical Advantage Concept", "Mechanical advantage is the measure of the output force divided by the input force. Thus, mechanical advantage measures the change performed by a machine. Machines cannot create energy, only transform it.", PhysicalScienceSubject),
                Card("What is Newton's First Law?", "Law of Inertia: A body at rest will tend to remain at rest, while a body in motion will tend to remain in motion, unless acted upon by an external force.", PhysicalScienceSubject),
                Card("What is Newton's Second Law?", "The acceleration of an object is directly proportional to the force being exerted on it and inversely proportional to its mass.", PhysicalScienceSubject),
                Card("What is Newton's Third Law?", "For every force, there is an equal and opposite force", PhysicalScienceSubject),
                Card("Pascal's Principle", "This principle states that a change in the pressure applied to an enclosed fluid is transmitted undiminished to every portion of the fluid as well as to the walls of the containing vessel.", PhysicalScienceSubject),
                Card("What is torque?", "Torque is a twisting force on an object. Torque is directly proportional to the radius, or lever arm. A greater lever arm will result in a greater torque with the same amount of force.", PhysicalScienceSubject),
                Card("What is Weight", "Weight is the force exerted by the Earth on an object with matter by gravity.", PhysicalScienceSubject),
            };
        }

        /// <summary>
        /// Returns the 30 aviation cards tagged with AviationSubject. Because this block comes last
        /// in GetDefaultFlashcards, it fills the tail of the full deck at indexes 81 to 110, so
        /// adding cards here shifts no other subject's range.
        /// </summary>
        private static List<Flashcard> GetAviationFlashcards()
        {
            // Fronts here include fill-in-the-blank prompts and statements as well as questions;
            // the code stores them all the same way through Card.
            return new List<Flashcard>
            {
                Card("Latitude is measured from the _______.", "Equator", AviationSubject),
                Card("From where is longitude measured?", "Prime Meridian", AviationSubject),
                Card("Where is the Prime Meridian located?", "Greenwich, England", AviationSubject),
                Card("What altitudes in thousands of feet do west bound aircraft fly VFR?", "Even altitudes in thousand-foot increments plus 500 feet. Example: 4,500 or 16,500. VFR aircraft are not permitted to fly higher than 18,000 feet MSL (FL180).", AviationSubject),
                Card("What altitudes in thousands of feet do east bound aircraft fly VFR?", "Odd altitudes in thousand-foot increments plus 500 feet. Example: 5,500 or 17,500. VFR aircraft are not permitted to fly higher than 18,000 feet MSL (FL180).", AviationSubject),
                Card("What altitudes in thousands of feet do west bound aircraft fly IFR?", "Even altitudes in thousand-foot increments. Example: 4,000 or 20,000", AviationSubject),
                Card("What altitudes in thousands of feet do east bound aircraft fly IFR?", "Odd altitudes in thousand-foot increments. Example: 5,000 or 21,000", AviationSubject),
                Card("What type of air is less dense, cold, or warm?", "Warm", AviationSubject),
                Card("How are runways numbered?", "Runways are named by a number between 01 and 36, which is generally the magnetic azimuth of the runway's heading in decadegrees.", AviationSubject),
                Card("The aerodynamic effect that occurs near the ground that increases lift and reduces drag is called what?", "Ground Effect", AviationSubject),
                Card("What force counteracts lift?", "Gravity (Weight)", AviationSubject),
                Card("What force counteracts gravity?", "Lift", AviationSubject),
                Card("What force counteracts thrust?", "Drag", AviationSubject),
                Card("What force counteracts drag?", "Thrust", AviationSubject),
                Card("What is pitch?", "Movement about the lateral axis. The nose of a fixed-wing aircraft is controlled by pushing or pulling the yoke or stick; this results in the aircraft pitching down and up, respectively.", AviationSubject),
                Card("What is roll?", "Movement about the longitudinal axis. The roll of an aircraft is controlled by moving the stick or yoke to the left and right.", AviationSubject),
                Card("What is yaw?", "Movement about the vertical axis. The rudder pedals control the yaw of an aircraft. Pushing the right rudder pedal in will result in the aircraft yawing to the right, and the opposite when the left rudder pedal is depressed.", AviationSubject),
                Card("Where does the longitudinal axis run through an aircraft?", "The longitudinal axis extends from the nose of the airplane to the tail.", AviationSubject),
                Card("Where does the lateral axis run through an aircraft?", "The lateral axis runs from wingtip to wingtip through the center of gravity (C.G.).", AviationSubject),
                Card("Where does the vertical axis run through an aircraft?", "The vertical axis runs from the top to the bottom of the aircraft through the aircraft's center of gravity (C.G.).", AviationSubject),
                Card("The maneuver used by helicopter pilots to make emergency landings when engine power is lost.", "Autorotation", AviationSubject),
                Card("What are the primary flight controls for helicopters?", "Collective, cyclic, and anti-torque pedals.", AviationSubject),
                Card("An aircraft flying 120 KIAS will have a faster ground speed flying higher altitudes or lower altitudes?", "Higher altitudes", AviationSubject),
                Card("Indicated Airspeed (IAS)", "Indicated Airspeed (IAS) is the speed indicated to the pilot on the airspeed indicator, which is calibrated to knots of indicated airspeed (KIAS). The indication of IAS is affected by altitude and errors in instruments due to installation.", AviationSubject),
                Card("True Airspeed (TAS)", "True Airspeed (TAS) is the actual velocity at which an airplane moves through an air mass. It is derived by correcting for the difference between the air density of the aircraft at altitude relative to pressure at sea level. TAS only equals IAS at sea level. Since air density decreases with increased altitude, TAS increases as altitude increases relative to IAS.", AviationSubject),
                Card("Ground Speed (GS)", "Ground Speed (GS) is an aircraft speed over the ground. GS can be calculated by adding the tailwind component to the aircraft's TAS or subtracting from it if a headwind component exists.", AviationSubject),
                Card("Aircraft Gross Weight", "Total aircraft weight at any moment during flight or ground operations. This decreases during flight due to fuel and oil consumption.", AviationSubject),
                Card("Maximum Takeoff Weight (MTOW)", "This is the maximum weight at which the pilot of the aircraft is allowed to take off.", AviationSubject),
                Card("Maximum Landing Weight (MLOW)", "Maximum weight at which an aircraft is permitted to land.", AviationSubject),
                Card("How can the useful load be determined?", "To determine the useful load of an aircraft, subtract the empty weight from the maximum allowable gross weight.", AviationSubject),
            };
        }

        /// <summary>
        /// Every default card passes through this factory, which sets IsDefault to true. That flag
        /// is what Flashcard uses to label a card Default and to choose its colors. Front, Back and
        /// Subject are assigned as given, with no trimming or check for empty text. Id is not set,
        /// so it keeps the int default of 0.
        /// </summary>
        private static Flashcard Card(string front, string back, string subject) => new()
        {
            Front = front,
            Back = back,
            Subject = subject,
            IsDefault = true
        };
    }
}
