CREATE TABLE "Categories" ("Cid" serial PRIMARY KEY, "Name" text);
CREATE TABLE "Authors" ("Aid" serial PRIMARY KEY, "Name" text);
CREATE TABLE "Users" ("UserName" text PRIMARY KEY, "Password" text);
CREATE TABLE "Books" (
    "Bid" serial PRIMARY KEY,
    "Name" text,
    "Price" integer NOT NULL,
    "Image" text,
    "Edition" text,
    "Description" text,
    "ISBN" text,
    "Publisher" text,
    "Category_Cid" integer NOT NULL REFERENCES "Categories",
    "Aid" integer NOT NULL REFERENCES "Authors"
);
INSERT INTO "Categories" ("Name") VALUES ('Fiction'), ('Science'), ('History');
