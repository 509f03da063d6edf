/*
 * Matches stored hash strings against each question's TestQuestionID to rebuild TestQuestion
 * objects. ReconstructQuestionsFromHashesAsync resolves the correct and incorrect lists
 * separately, skipping blank entries and the missing-ID placeholder and dropping hashes with no
 * match. A lookup tries the given subject's index first, then each subject in ResolvableSubjects.
 * Each subject's index is built once from QuestionLoaderService and cached until ClearCache. A
 * lock on the dictionary guards cache reads and writes, and a semaphore lets only one index build
 * run at a time.
 */
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services
{
    public sealed class TestQuestionReconstructionService
    {
        /// <summary>
        /// Placeholder entry that is compared ignoring case and skipped rather than looked up.
        /// </summary>
        private const string MissingQuestionIdSentinel = "No Test Question ID";

        public static TestQuestionReconstructionService Instance => Singleton.Value;

        private readonly QuestionLoaderService questionLoader = new();
        /// <summary>
        /// Maps each subject to a TestQuestionID-to-question index; it is accessed only while
        /// holding a lock on itself.
        /// </summary>
        private readonly Dictionary<TestSubject, Dictionary<string, TestQuestion>> subjectIndexCache = new();
        /// <summary>
        /// Held across awaits, which a lock statement cannot span; it serializes index builds
        /// across all subjects, so no subject is built twice at once.
        /// </summary>
        private readonly SemaphoreSlim loadLock = new(1, 1);

        private TestQuestionReconstructionService() { }

        public async Task<(List<TestQuestion> CorrectQuestions, List<TestQuestion> IncorrectQuestions)> ReconstructQuestionsFromHashesAsync(
            IReadOnlyList<string>? correctHashes,
            IReadOnlyList<string>? incorrectHashes,
            TestSubject subject)
        {
            // Runs one list after the other, so the second list reuses indexes the first one
            // built.
            var correct = await ResolveHashesAsync(correctHashes, subject).ConfigureAwait(false);
            var incorrect = await ResolveHashesAsync(incorrectHashes, subject).ConfigureAwait(false);

            return (correct, incorrect);
        }

        private async Task<List<TestQuestion>> ResolveHashesAsync(IReadOnlyList<string>? hashes, TestSubject subject)
        {
            var resolved = new List<TestQuestion>();
            if (hashes == null)
                return resolved;

            // Input order is kept. Unmatched hashes are dropped silently, so the result can be
            // shorter than the input, and a repeated hash yields the question twice.
            foreach (var hash in hashes)
            {
                if (string.IsNullOrWhiteSpace(hash))
                    continue;

                if (string.Equals(hash, MissingQuestionIdSentinel, StringComparison.OrdinalIgnoreCase))
                    continue;

                var question = await FindQuestionByHashAsync(hash, subject).ConfigureAwait(false);
                if (question != null)
                    resolved.Add(question);
            }

            return resolved;
        }

        public async Task<TestQuestion?> FindQuestionByHashAsync(string? hash, TestSubject subject)
        {
            if (string.IsNullOrWhiteSpace(hash))
                return null;

            // On a miss the global search runs, which checks this subject again from the cache if
            // it is in ResolvableSubjects.
            var index = await GetSubjectIndexAsync(subject).ConfigureAwait(false);
            if (index.TryGetValue(hash, out var question))
                return question;

            return await FindQuestionByHashGlobalAsync(hash).ConfigureAwait(false);
        }

        public async Task<TestQuestion?> FindQuestionByHashGlobalAsync(string? hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
                return null;

            // Fixed order where the first hit wins, so an ID found in two subjects resolves to the
            // earlier one; each subject's index is built the first time the search reaches it.
            foreach (var subject in ResolvableSubjects)
            {
                var index = await GetSubjectIndexAsync(subject).ConfigureAwait(false);
                if (index.TryGetValue(hash, out var question))
                    return question;
            }

            return null;
        }

        private async Task<Dictionary<string, TestQuestion>> GetSubjectIndexAsync(TestSubject subject)
        {
            // Fast path under the dictionary lock only, because the lock cannot be held across the
            // awaits below.
            lock (subjectIndexCache)
            {
                if (subjectIndexCache.TryGetValue(subject, out var cachedIndex))
                    return cachedIndex;
            }

            await loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (subjectIndexCache)
                {
                    // Rechecked after the wait because the previous semaphore holder may have
                    // built this subject's index.
                    if (subjectIndexCache.TryGetValue(subject, out var cachedIndex))
                        return cachedIndex;
                }

                // Ordinal keys make matching case-sensitive, unlike the placeholder check. If
                // loading throws, nothing is cached and the semaphore is released, so a later call
                // retries.
                var index = new Dictionary<string, TestQuestion>(StringComparer.Ordinal);
                var questions = await questionLoader.LoadQuestionsAsync(subject).ConfigureAwait(false);

                foreach (var question in questions)
                {
                    if (string.IsNullOrWhiteSpace(question.TestQuestionID))
                        continue;

                    // Indexing overwrites, so for a duplicate ID the last question loaded wins.
                    index[question.TestQuestionID] = question;
                }

                lock (subjectIndexCache)
                {
                    subjectIndexCache[subject] = index;
                }

                return index;
            }
            finally
            {
                loadLock.Release();
            }
        }

        /// <summary>
        /// After clearing, the next lookup for each subject rebuilds its index from the loader.
        /// </summary>
        public void ClearCache()
        {
            lock (subjectIndexCache)
            {
                subjectIndexCache.Clear();
            }
        }

        private static readonly Lazy<TestQuestionReconstructionService> Singleton = new(() => new TestQuestionReconstructionService());

        private static readonly TestSubject[] ResolvableSubjects =
        [
            TestSubject.MathKnowledge,
            TestSubject.ArithmeticReasoning,
            TestSubject.WordKnowledge,
            TestSubject.VerbalAnalogies,
            TestSubject.ReadingComprehension,
            TestSubject.PhysicalScience,
            TestSubject.AviationInformation
        ];
    }
}
