/*
 * Loads the question bank from the Questions text resource and hands out random entries. ReadData
 * must run before GetRandomQuestion.
 */
using UnityEngine;

public static class QuestionsService
{
    static QuestionList QuestionList { get; set; }

    public static void ReadData()
    {
        QuestionList = JsonUtility.FromJson<QuestionList>(Resources.Load<TextAsset>("Questions").text);
    }

    public static Question GetRandomQuestion() {
        // The integer Range excludes its maximum. With 10 questions the index is 0 to 9, and an
        // empty list gives 0, which the indexer rejects.
        var randomIndex = Random.Range(0, QuestionList.Questions.Count);
        return QuestionList.Questions[randomIndex];
    }
}
