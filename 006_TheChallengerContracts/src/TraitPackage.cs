namespace TheChallenger.Contracts;
