CREATE TABLE Server (ActivationKey TEXT);
INSERT INTO Server (ActivationKey) VALUES (NULL);
